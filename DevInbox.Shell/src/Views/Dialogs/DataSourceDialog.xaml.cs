using System.Windows;
using System.Windows.Input;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

/// <summary>Picker for the step after a provider is chosen: which account to use and which data source (a channel, a mailbox, an inbox …) to attach.</summary>
public partial class DataSourceDialog : Window
{
    private readonly DataSourceDialogViewModel _vm;

    public DataSourceDialog(DataSourceDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;

        Loaded += (_, _) =>
        {
            // ContainerFromItem gives null when nothing is selected or the item's container isn't
            // generated; then no item is focused.
            if (ChoiceList.ItemContainerGenerator.ContainerFromItem(_vm.Selected) is UIElement container)
                container.Focus();
        };
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // OK with no choice selected leaves the dialog open.
        if (_vm.Selected is not null)
            DialogResult = true;
    }

    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on a choice item confirms; one on empty list space or the scrollbar
        // does not.
        if (_vm.Selected is not null && e.OriginalSource is FrameworkElement { DataContext: DataSourceChoice })
            DialogResult = true;
    }
}
