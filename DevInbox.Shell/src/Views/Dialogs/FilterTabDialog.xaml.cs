/*
 * Code-behind that binds the dialog to its ViewModel and closes it on OK only once the ViewModel
 * accepts the edits.
 */
using System.Windows;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

/// <summary>Edits one filter rule: its title plus the optional from/subject/keywords cuts.</summary>
public partial class FilterTabDialog : Window
{
    private readonly FilterTabDialogViewModel _vm;

    public FilterTabDialog(FilterTabDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // A null result means success; any other string is shown in ErrorText and the dialog stays
        // open for correction.
        string? error = _vm.Apply();
        if (error is null)
            DialogResult = true;
        else
            ErrorText.Text = error;
    }
}
