namespace DevInbox.Providers.Imap;

/// <summary>
/// Connection details for one IMAP account — host, security, mailbox and behaviour knobs.
/// </summary>
public sealed record ImapAccountOptions
{
    /// <summary>Defaults to Rackspace's hosted e-mail server.</summary>
    public string ImapHost { get; init; } = "secure.emailsrvr.com";

    /// <summary>
    /// 993 is the standard port for IMAP over implicit TLS. If you change the port or ImapTls,
    /// change the other as well so the two agree.
    /// </summary>
    public int ImapPort { get; init; } = 993;

    /// <summary>
    /// This has no initialiser, so unless it is set it holds MailTls's default (zero) member.
    /// </summary>
    public MailTls ImapTls { get; init; }

    /// <summary>The mailbox address and IMAP login (usually the same string).</summary>
    public string Username { get; init; } = string.Empty;

    /// <summary>Hold a watched folder open with IMAP IDLE as the primary sync trigger.</summary>
    public bool UseIdle { get; init; } = true;

    /// <summary>Group messages into threads.</summary>
    public bool ThreadView { get; init; }

    /// <summary>Per-folder cap on stored mail, so huge mailboxes stay bounded.</summary>
    public int MaxMessagesPerFolder { get; init; } = 2000;

    /// <summary>Cap on how many header rows one catch-up pulls.</summary>
    public int MaxPreviewsPerSync { get; init; } = 200;

    /// <summary>Bound on every network operation, so one silent folder can't stall a whole pass.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>True once there's enough for a connection attempt.</summary>
    public bool IsComplete => !string.IsNullOrWhiteSpace(ImapHost) && !string.IsNullOrWhiteSpace(Username);

    /// <summary>
    /// Credential key for this account — <c>imap:&lt;username&gt;</c>, trimmed and lower-cased.
    /// </summary>
    public static string CredentialKeyFor(string username) =>
        $"imap:{username.Trim().ToLowerInvariant()}";
}
