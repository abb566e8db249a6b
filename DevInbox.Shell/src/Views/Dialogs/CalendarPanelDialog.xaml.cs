using System.Windows;
using System.Windows.Input;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

/// <summary>Edits one calendar panel's title, primary feed, “Add calendar” list, days and interval.</summary>
public partial class CalendarPanelDialog : Window
{
    private readonly CalendarPanelDialogViewModel _vm;

    public CalendarPanelDialog(CalendarPanelDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    // Enter in the URL box adds the feed to the list, so a second calendar is one Enter away.
    private void OnUrlKeyDown(object sender, KeyEventArgs e)
    {
        // CanExecute guards Enter when no feed can be added; the key is marked handled only when
        // one was added, otherwise it keeps routing.
        if (e.Key == Key.Enter && _vm.AddCalendarCommand.CanExecute(null))
        {
            _vm.AddCalendarCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Null means applied and the dialog closes; any other value is shown as the error and the
        // dialog stays open.
        string? error = _vm.Apply();
        if (error is null)
            DialogResult = true;
        else
            ErrorText.Text = error;
    }
}
