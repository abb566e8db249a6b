using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

public interface ITodoistDialogs
{
    /// <summary>Edits the account's token; <c>true</c> when confirmed.</summary>
    bool EditConnection(TodoistSettings account);

    /// <summary>
    /// Unlike other panel dialogs, gets the account settings object, not an id.
    /// </summary>
    bool EditPanel(TodoistPanelSettings panel, TodoistSettings account, bool isNew);
}
