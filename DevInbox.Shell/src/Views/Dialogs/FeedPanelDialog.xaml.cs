using System.Windows;
using System.Windows.Input;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views.Dialogs;

/// <summary>Edits one RSS panel's title, primary feed, “Add feed” list, interval and item limit.</summary>
public partial class FeedPanelDialog : Window
{
    private readonly FeedPanelDialogViewModel _vm;

    public FeedPanelDialog(FeedPanelDialogViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
    }

    // ↵ in the URL box adds the feed to the list, so a second one is one Enter away.
    private void OnUrlKeyDown(object sender, KeyEventArgs e)
    {
        // Enter is consumed only when a feed was added; when the command can't run it keeps
        // routing.
        if (e.Key == Key.Enter && _vm.AddFeedCommand.CanExecute(null))
        {
            _vm.AddFeedCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // A non-null result is the error text; it is shown and the dialog stays open.
        string? error = _vm.Apply();
        if (error is null)
            DialogResult = true;
        else
            ErrorText.Text = error;
    }
}
