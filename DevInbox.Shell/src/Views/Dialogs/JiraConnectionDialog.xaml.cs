/*
 * Edits Jira connection settings through its view model. Apply returns null on success, which
 * closes the dialog, or an error text that is shown while the dialog stays open.
 */
using System.Windows;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

public partial class JiraConnectionDialog : Window
{
    private readonly JiraConnectionDialogViewModel _vm;

    public JiraConnectionDialog(JiraConnectionDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    /// <summary>
    /// PasswordBox.Password cannot be data-bound, so every edit to the secret is copied into the
    /// view model here.
    /// </summary>
    private void OnSecretChanged(object sender, RoutedEventArgs e) =>
        _vm.Secret = SecretBox.Password;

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
