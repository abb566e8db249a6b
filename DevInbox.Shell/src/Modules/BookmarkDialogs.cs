/*
 * Opens the bookmark panel dialog modally over a view model for the given settings and returns
 * what DialogService.ShowModal reports.
 */
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using DevInbox.Shell.Views;
using DevInbox.Shell.Views.Dialogs;

namespace DevInbox.Shell.Modules;

internal sealed class BookmarkDialogs(IDialogService dialogs) : IBookmarkDialogs
{
    public bool EditPanel(BookmarkPanelSettings panel, bool isNew)
    {
        BookmarkPanelDialog dialog = new(new BookmarkPanelDialogViewModel(panel, dialogs, isNew));
        return DialogService.ShowModal(dialog);
    }
}
