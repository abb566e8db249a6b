using System.Windows;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

public partial class JiraPanelDialog : Window
{
    private readonly JiraPanelDialogViewModel _vm;

    public JiraPanelDialog(JiraPanelDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;

        // Lazy-load the filter list once the dialog is visible. Doing this
        // synchronously inside the VM ctor would freeze the dialog.
        Loaded += async (_, _) =>
        {
            // Only new panels fetch filters, and only when the command allows it. Existing panels
            // open with what they already have.
            if (_vm.IsNew && _vm.LoadFiltersCommand.CanExecute(null))
                await _vm.LoadFilters();
        };
    }

    /// <summary>
    /// A non-null result from Apply is shown as the error, so the dialog cannot close with true
    /// until Apply succeeds.
    /// </summary>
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
