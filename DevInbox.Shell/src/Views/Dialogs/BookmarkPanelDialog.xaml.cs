using System.Windows;
using System.Windows.Controls;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

/// <summary>Bookmark editor: a tree of folders and favorites, with the name and URL of the selected node.</summary>
public partial class BookmarkPanelDialog : Window
{
    private readonly BookmarkPanelDialogViewModel _vm;

    public BookmarkPanelDialog(BookmarkPanelDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        vm.NodeAdded += OnNodeAdded;
        // Detached on close so the view model's event no longer holds this window.
        Closed += (_, _) => vm.NodeAdded -= OnNodeAdded;
    }

    // The tree is a plain data-bound TreeView: hand the selected node over to the ViewModel.
    private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) =>
        _vm.Selected = e.NewValue as BookmarkEditNode;

    // After «Add folder» / «Add favorite» the name box (folder) or the URL box (favorite) gets the focus so it can be typed right away.
    private void OnNodeAdded(object? sender, BookmarkEditNode node) => Dispatcher.BeginInvoke(() =>
    {
        // Deferred through the dispatcher, so focus moves only after the add that raised NodeAdded
        // has finished.
        TextBox box = node.IsFolder ? NodeNameBox : UrlBox;
        box.Focus();
        box.SelectAll();
    });

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Apply returns null on success, otherwise a message; on a message the dialog stays open
        // and shows it.
        string? error = _vm.Apply();
        if (error is null)
            DialogResult = true;
        else
            ErrorText.Text = error;
    }
}
