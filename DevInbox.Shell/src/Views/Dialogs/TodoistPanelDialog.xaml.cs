using System.Windows;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

public partial class TodoistPanelDialog : Window
{
    private readonly TodoistPanelDialogViewModel _vm;

    public TodoistPanelDialog(TodoistPanelDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Apply returns null on success, and any other string is an error shown beneath the form.
        var err = _vm.Apply();
        if (err is null)
        {
            DialogResult = true;
            return;
        }

        ErrorText.Text = err;
    }
}
