using System.Windows;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

/// <summary>Edits the host and the personal access token of the GitHub connection.</summary>
public partial class GitHubConnectionDialog : Window
{
    private readonly GitHubConnectionDialogViewModel _vm;

    public GitHubConnectionDialog(GitHubConnectionDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    // PasswordBox can't be bound, so the token is read on every change.
    private void OnTokenChanged(object sender, RoutedEventArgs e) => _vm.Token = TokenBox.Password;

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // The token reaches the view model only through OnTokenChanged; a non-null result is the
        // error text, shown while the dialog stays open.
        string? error = _vm.Apply();
        if (error is null)
            DialogResult = true;
        else
            ErrorText.Text = error;
    }
}
