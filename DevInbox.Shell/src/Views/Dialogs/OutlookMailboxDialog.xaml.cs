/*
 * Picks an Outlook mailbox. Once the window has loaded it triggers the view model's load command,
 * and OK closes the dialog only when Apply returns no error text.
 */
using System.Windows;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

public partial class OutlookMailboxDialog : Window
{
    private readonly OutlookMailboxDialogViewModel _vm;

    public OutlookMailboxDialog(OutlookMailboxDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// This runs after the window is shown rather than in the constructor, so the list is filled in
    /// after the dialog first appears.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Auto-populate the mailbox dropdown on dialog open.
        if (_vm.LoadCommand.CanExecute(null))
            _vm.LoadCommand.Execute(null);
    }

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
