/*
 * Edits a mail account through its view model. OK calls Apply: null means success and closes the
 * dialog, and any other string is shown as the error.
 */
using System.Windows;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

public partial class MailAccountDialog : Window
{
    private readonly MailAccountDialogViewModel _vm;

    public MailAccountDialog(MailAccountDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    /// <summary>
    /// PasswordBox.Password is not bindable, so each keystroke copies the password into the view
    /// model before Apply reads it.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e) =>
        _vm.Password = PasswordBox.Password;

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var err = _vm.Apply();
        if (err is null)
        {
            DialogResult = true;
            return;
        }

        ErrorText.Text = err;
    }
}
