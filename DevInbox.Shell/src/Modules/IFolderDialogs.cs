/*
 * Contract for the dialog that edits a new or existing folder panel's settings, returning a bool.
 */
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

public interface IFolderDialogs
{
    bool EditPanel(FolderPanelSettings panel, bool isNew);
}
