/*
 * Describes one panel as an immutable record whose positional and init-only values the shell
 * reads. ToPanelSource copies only the data-fetching subset into a PanelSource.
 */
using DevInbox.Core.Models;

namespace DevInbox.Shell.Settings;

/// <summary>Runtime description of one panel: what it shows, where the data comes from and how it behaves.</summary>
public sealed record PanelDefinition(
    string Id,
    string Name,
    ProviderKind Kind,
    string ProviderId,
    IReadOnlyList<SourceRef> Sources,
    TimeSpan RefreshInterval,
    int MaxItems,
    bool FlashTaskbar,
    bool Notifications,
    FeedDisplay FeedDisplay = Settings.FeedDisplay.FeedText)
{
    public string ModuleId { get; init; } = string.Empty;
    public string? AccountId { get; init; }
    public TimeSpan? LookAhead { get; init; }
    public string? Glyph { get; init; }
    public bool CanEditSettings { get; init; } = true;
    public bool CanEditConnection { get; init; }
    public TimeSpan MarkReadDelay { get; init; }
    public double TickerSpeed { get; init; } = 60;

    /// <summary>
    /// Only Id, ProviderId, Sources, MaxItems and LookAhead reach the PanelSource. Display and
    /// behaviour values such as Glyph, TickerSpeed or FlashTaskbar stay on this record.
    /// </summary>
    public PanelSource ToPanelSource() =>
        new(Id, ProviderId, Sources, MaxItems) { LookAhead = LookAhead };
}
