using System.Text.Json.Serialization;

namespace DevInbox.Shell.Infrastructure;

/// <summary>One run of the timer on one item: running while it has no end.</summary>
public sealed record TimeEntry(
    string Id,
    string ProviderId,
    string? AccountId,
    string ItemId,
    string Title,
    DateTimeOffset Start,
    DateTimeOffset? End = null,
    string? Comment = null)
{
    /// <summary>The timer still runs on this entry.</summary>
    [JsonIgnore]
    public bool IsRunning => End is null;

    /// <summary>The time recorded, up to <paramref name="now"/> while running.</summary>
    public TimeSpan Duration(DateTimeOffset now) => (End ?? now) - Start;

    /// <summary>Whether the entry belongs to this item of this provider and account.</summary>
    public bool IsFor(string providerId, string? accountId, string itemId) =>
        ProviderId == providerId && AccountId == accountId && ItemId == itemId;
}
