using System.Windows;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

public partial class TodoistSettingsDialog : Window
{
    private readonly TodoistSettingsDialogViewModel _vm;

    public TodoistSettingsDialog(TodoistSettingsDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    /// <summary>
    /// The token lives in a PasswordBox, which cannot be bound, so each change is copied across
    /// here.
    /// </summary>
    private void OnTokenChanged(object sender, RoutedEventArgs e) =>
        _vm.Token = TokenBox.Password;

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
