using System.Linq;
using System.Windows;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

public partial class WorklogDialog : Window
{
    private readonly WorklogDialogViewModel _vm;

    public WorklogDialog(WorklogDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // While busy, closing is refused outright with no prompt. Every close attempt is ignored
        // until IsBusy clears.
        if (_vm.IsBusy) { e.Cancel = true; return; }
        // With nothing unsaved, the window closes without asking.
        if (!_vm.HasChanges) return;

        // Ask Yes/No/Cancel — every way of closing this dialog ends up here,
        // and an accidental dismiss after a long manual edit session would
        // lose work. Cancel keeps the window open so the user can finish.
        var result = MessageBox.Show(
            this,
            L.T("Worklog_UnsavedConfirm"),
            Title,
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question,
            MessageBoxResult.Yes);
        // No falls through the switch and leaves Cancel false, so the window closes and the edits
        // are dropped.
        switch (result)
        {
            case MessageBoxResult.Yes:
                // If the save fails, keep the dialog open so they can fix it
                // rather than slipping past their unsaved edits.
                e.Cancel = !_vm.TrySave();
                break;
            case MessageBoxResult.Cancel:
                e.Cancel = true;
                break;
        }
    }

    private void OnDeleteRow(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked element's DataContext. A sender not bound to a row, or a
        // row the command rejects, is ignored silently.
        if ((sender as FrameworkElement)?.DataContext is not WorklogRowViewModel row) return;
        if (!_vm.DeleteRowCommand.CanExecute(row)) return;

        var confirm = MessageBox.Show(
            this,
            L.F("Worklog_DeleteRowConfirm", row.ItemId, row.WhenText),
            Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        // The default button is No, so pressing Enter keeps the row.
        if (confirm == MessageBoxResult.Yes)
            _vm.DeleteRowCommand.Execute(row);
    }

    private void OnDiscard(object sender, RoutedEventArgs e)
    {
        // The selection is counted before asking, so the prompt can state how many rows are
        // affected. With nothing selected, no prompt appears.
        var selectedCount = _vm.Rows.Count(r => r.IsSelected);
        if (selectedCount == 0) return;
        if (!_vm.DiscardCommand.CanExecute(null)) return;

        var confirm = MessageBox.Show(
            this,
            L.F("Worklog_DiscardConfirm", selectedCount),
            Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        // The default is No, so an accidental Enter discards nothing.
        if (confirm == MessageBoxResult.Yes)
            _vm.DiscardCommand.Execute(null);
    }
}
