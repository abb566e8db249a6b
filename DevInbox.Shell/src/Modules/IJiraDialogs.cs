/*
 * Edits Jira connection settings and a Jira panel tied to a connection id.
 */
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

public interface IJiraDialogs
{
    bool EditConnection(JiraSettings jira);
    bool EditPanel(JiraPanelSettings panel, string connectionId, bool isNew);
}
