using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

public interface ITodoistDialogs
{
    /// <summary>
    /// Unlike other panel dialogs, gets the account settings object, not an id.
    /// </summary>
    bool EditPanel(TodoistPanelSettings panel, TodoistSettings account, bool isNew);
}
