/*
 * Contract for the dialog that edits a new or existing feed panel's settings, returning a bool.
 */
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

public interface IFeedDialogs
{
    bool EditPanel(FeedPanelSettings panel, bool isNew);
}
