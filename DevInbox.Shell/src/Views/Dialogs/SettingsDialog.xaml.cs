/*
 * Edits settings through its view model. OK closes the dialog only when Apply returns null, and
 * otherwise shows the returned message.
 */
using System.Windows;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

public partial class SettingsDialog : Window
{
    private readonly SettingsDialogViewModel _vm;

    public SettingsDialog(SettingsDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a modal window, so any failure path must leave it unset.
        var err = _vm.Apply();
        if (err is null)
        {
            DialogResult = true;
            return;
        }

        ErrorText.Text = err;
    }
}
