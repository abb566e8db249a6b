using DevInbox.Providers.Imap;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

/// <summary>Checks a mail account's folders against the server.</summary>
public interface IMailAccountTester
{
    /// <summary>
    /// The password is passed apart from MailSettings, which holds the rest.
    /// </summary>
    Task<IReadOnlyList<FolderCheck>> TestAsync(MailSettings mail, string password, CancellationToken ct);
    string CredentialKey(string username);
}
