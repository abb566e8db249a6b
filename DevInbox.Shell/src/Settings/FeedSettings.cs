using System.Text.Json;
using System.Text.Json.Serialization;
using DevInbox.Core.Filtering;
using DevInbox.Core.Text;

namespace DevInbox.Shell.Settings;

/// <summary>
/// One independent RSS/Atom panel in the navigation. All panels reuse the same feed
/// provider and result routing; the panel ID delegates the new-result highlight to that panel.
/// </summary>
public sealed class FeedPanelSettings : IPanelSettings
{
    /// <summary>
    /// Takes the first 8 hex digits of a new GUID. A panel read from a settings file gets its
    /// stored ID instead, so only new panels get a random one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = string.Empty;
    public List<FeedSettings> Feeds { get; set; } = [];
    /// <summary>Polling interval in minutes.</summary>
    public int RefreshMinutes { get; set; } = 15;
    /// <summary>Maximum number of items kept across this panel's enabled feeds.</summary>
    public int MaxItems { get; set; } = 200;
    /// <summary>What a click on an entry shows. See <see cref="FeedDisplay"/>.</summary>
    public FeedDisplay Display { get; set; } = FeedDisplay.Article;

    /// <summary>The panel's own tab view, plus one per named feed. The "All" tab mirrors the panel's root filter.</summary>
    public List<FilterTabSettings> FilterTabs { get; set; } = [];

    /// <summary>
    /// Reads the old "LoadArticle" flag of earlier settings files: false switches
    /// <see cref="Display"/> to <see cref="FeedDisplay.FeedText"/>. Always reads as null.
    /// </summary>
    [JsonPropertyName("LoadArticle")]
    public bool? LegacyLoadArticle
    {
        // Never reports a value, so the legacy flag only has an effect when it is read.
        get => null;
        // Only an explicit false changes Display; true or a missing flag leave it alone. A Display
        // value applied later during reading overrides this.
        init { if (value == false) Display = FeedDisplay.FeedText; }
    }
    public bool FlashTaskbar { get; set; }
    public bool Notifications { get; set; }

}

/// <summary>
/// One RSS/Atom source.
/// </summary>
public sealed class FeedSettings
{
    /// <summary>Stable ID.</summary>
    public string Id { get; set; }

    /// <summary>Display name.</summary>
    public string Name { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;
}
