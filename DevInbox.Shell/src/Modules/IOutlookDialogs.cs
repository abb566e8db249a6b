/*
 * Edits an Outlook mailbox's settings, and the caller passes isNew along with the record.
 */
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

public interface IOutlookDialogs
{
    bool EditMailbox(OutlookSettings mailbox, bool isNew);
}
