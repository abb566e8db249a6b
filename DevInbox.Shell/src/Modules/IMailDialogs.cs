/*
 * Edits one mail account's settings and reports the outcome as a bool.
 */
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

public interface IMailDialogs
{
    bool EditAccount(MailSettings mail);
}
