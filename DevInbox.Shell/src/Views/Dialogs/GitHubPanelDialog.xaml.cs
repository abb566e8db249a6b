using System.Windows;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

/// <summary>Edits a GitHub panel's query type, title, qualifier, custom query, repository and branch filters, interval and item limit.</summary>
public partial class GitHubPanelDialog : Window
{
    private readonly GitHubPanelDialogViewModel _vm;

    public GitHubPanelDialog(GitHubPanelDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Null from Apply means accepted; any other value is the error shown in place.
        string? error = _vm.Apply();
        if (error is null)
            DialogResult = true;
        else
            ErrorText.Text = error;
    }
}
