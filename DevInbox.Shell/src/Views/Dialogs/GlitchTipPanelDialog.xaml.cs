using System.Windows;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

/// <summary>Edits a GlitchTip panel's title, issue-search query, optional environment filter, interval and item limit.</summary>
public partial class GlitchTipPanelDialog : Window
{
    private readonly GlitchTipPanelDialogViewModel _vm;

    public GlitchTipPanelDialog(GlitchTipPanelDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Apply returns null on success; otherwise the message is shown and the dialog stays open.
        string? error = _vm.Apply();
        if (error is null)
            DialogResult = true;
        else
            ErrorText.Text = error;
    }
}
