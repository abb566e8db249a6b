using System.Windows;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

/// <summary>Edits the base URL, the organization and the personal access token of the GlitchTip connection.</summary>
public partial class GlitchTipConnectionDialog : Window
{
    private readonly GlitchTipConnectionDialogViewModel _vm;

    public GlitchTipConnectionDialog(GlitchTipConnectionDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    // PasswordBox can't be bound, so the token is read on every change.
    private void OnTokenChanged(object sender, RoutedEventArgs e) => _vm.Token = TokenBox.Password;

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // The token arrives only through OnTokenChanged before this call; a returned message keeps
        // the dialog open and is shown.
        string? error = _vm.Apply();
        if (error is null)
            DialogResult = true;
        else
            ErrorText.Text = error;
    }
}
