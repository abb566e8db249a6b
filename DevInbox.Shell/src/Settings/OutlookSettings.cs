/*
 * Holds the settings of an Outlook source; every name and list may be null after loading, and only
 * the display name is computed and kept out of the JSON.
 */
using System.Text.Json.Serialization;

namespace DevInbox.Shell.Settings;

public sealed class OutlookSettings
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Mailbox { get; set; }

    /// <summary>
    /// Uses the trimmed Name, else the trimmed Mailbox, else "Outlook"; a whitespace-only value
    /// counts as empty.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name)
        ? (string.IsNullOrWhiteSpace(Mailbox) ? "Outlook" : Mailbox.Trim())
        : Name.Trim();

    public List<string>? Folders { get; set; }
    public int PollingSeconds { get; set; }
    public bool ThreadView { get; set; }
    public int MarkReadDelaySeconds { get; set; }
    public bool StartOutlook { get; set; }
    public bool FlashTaskbar { get; set; }
    public bool Notifications { get; set; }
    public List<FilterTabSettings>? FilterTabs { get; set; }
}
