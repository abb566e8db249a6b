/*
 * Contract for the dialog that edits a new or existing bookmark panel's settings, returning a
 * bool.
 */
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

public interface IBookmarkDialogs
{
    /// <param name="isNew">true：新建；false：编辑。</param>
    bool EditPanel(BookmarkPanelSettings panel, bool isNew);
}
