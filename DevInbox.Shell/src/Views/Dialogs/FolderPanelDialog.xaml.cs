using System.Windows;
using System.Windows.Input;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

/// <summary>Edits one folder panel's title, primary folder, “Add folder” list and interval.</summary>
public partial class FolderPanelDialog : Window
{
    private readonly FolderPanelDialogViewModel _vm;

    public FolderPanelDialog(FolderPanelDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    // Enter in the path box adds the folder to the list, so a second one is one Enter away.
    private void OnPathKeyDown(object sender, KeyEventArgs e)
    {
        // Enter adds only when the command allows it and is consumed only then; otherwise the key
        // keeps routing.
        if (e.Key == Key.Enter && _vm.AddFolderCommand.CanExecute(null))
        {
            _vm.AddFolderCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Apply returns null on success; otherwise its message is shown and the dialog stays open.
        string? error = _vm.Apply();
        if (error is null)
            DialogResult = true;
        else
            ErrorText.Text = error;
    }
}
