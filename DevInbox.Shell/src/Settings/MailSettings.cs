using System.Text.Json.Serialization;

namespace DevInbox.Shell.Settings;

/// <summary>One e-mail account, shown as its own panel (spread over all of its folders).</summary>
public sealed class MailSettings
{
    /// <summary>Marks a mail account that came from the old single-account settings (which had only one, with no ID or panel to attach the sub-menu to).</summary>
    public const string LegacyPanelId = "mail";

    /// <summary>Internal, panel-ID-shaped identifier. Stable across renames of the account.</summary>
    public string Id { get; set; } = LegacyPanelId;

    /// <summary>The panel title. Defaults to the username.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The name shown for this account everywhere: the trimmed <see cref="Name"/>, or the username when no name is set.</summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Username : Name.Trim();

    /// <summary>
    /// Off by default, and IsConfigured stays false until this is set, even when the username and
    /// host are filled in.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// A blank or whitespace-only host leaves the account unconfigured.
    /// </summary>
    public string ImapHost { get; set; } = string.Empty;
    /// <summary>
    /// 993 is the standard port for IMAP over implicit TLS and matches the ImapTls default, so
    /// change the two together.
    /// </summary>
    public int ImapPort { get; set; } = 993;
    public TlsMode ImapTls { get; set; } = TlsMode.SslOnConnect;

    /// <summary>E-mail address.</summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>The folders the panel syncs.</summary>
    public List<string> Folders { get; set; } = [];

    /// <summary>IMAP IDLE: the server pushes changes.</summary>
    public bool UseIdle { get; set; } = true;

    /// <summary>Interval for plain polling (seconds).</summary>
    public int PollingSeconds { get; set; } = 60;

    /// <summary>Switches the e-mail panel into a threads view.</summary>
    public bool ThreadView { get; set; }

    /// <summary>Seconds before an opened unread mail is set to read on the server. 0 marks it read as soon as it opens.</summary>
    public int MarkReadDelaySeconds { get; set; } = 3;

    /// <summary>Blinks the taskbar button while there are unread mails or errors.</summary>
    public bool FlashTaskbar { get; set; }

    /// <summary>Pings when unread mail arrives.</summary>
    public bool Notifications { get; set; }

    /// <summary>The panel's own tab view, plus one per named folder. The "All" tab mirrors the panel's root filter.</summary>
    public List<FilterTabSettings> FilterTabs { get; set; } = [];
    /// <summary>True when the account is enabled and has a username and an IMAP host.</summary>
    public bool IsConfigured => Enabled
                                && !string.IsNullOrWhiteSpace(Username)
                                && !string.IsNullOrWhiteSpace(ImapHost);
}
