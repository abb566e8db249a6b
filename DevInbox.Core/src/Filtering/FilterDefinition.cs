using DevInbox.Core.Models;
using DevInbox.Core.Text;

namespace DevInbox.Core.Filtering;

/// <summary>A panel's filter. Immutable value object; <see cref="IsEmpty"/> means "no filtering".</summary>
public sealed record FilterDefinition
{
    /// <summary>
    /// Shared instance with every criterion unset, so IsEmpty is true and it adds no filtering.
    /// </summary>
    public static FilterDefinition All { get; } = new();

    /// <summary>PanelSource ids to limit the match to. Empty list = all sources of the provider.</summary>
    public IReadOnlyList<string> SourceIds { get; init; } = Array.Empty<string>();

    public string? SenderContains { get; init; }

    public string? SubjectContains { get; init; }

    /// <summary>Free-text keywords, split into tokens by KeywordParser.</summary>
    public string? Keywords { get; init; }

    /// <summary>
    /// Any is the default, so one matching token is enough. The mode has no effect when Keywords
    /// yields no tokens.
    /// </summary>
    public KeywordMode KeywordMode { get; init; } = KeywordMode.Any;

    public bool UnreadOnly { get; init; }

    public bool HasAttachment { get; init; }

    /// <summary>
    /// Inclusive lower bound: an item stamped exactly at From still matches. LastDays overrides it
    /// when set.
    /// </summary>
    public DateTimeOffset? From { get; init; }

    /// <summary>
    /// Inclusive upper bound: only items strictly later than To are rejected.
    /// </summary>
    public DateTimeOffset? To { get; init; }

    /// <summary>Relative shortcut: only items from the last N days; takes precedence over From.</summary>
    public int? LastDays { get; init; }

    /// <summary>True when all criteria are empty — no filter.</summary>
    public bool IsEmpty =>
        SourceIds.Count == 0
        && string.IsNullOrWhiteSpace(SenderContains)
        && string.IsNullOrWhiteSpace(SubjectContains)
        && string.IsNullOrWhiteSpace(Keywords)
        && !UnreadOnly
        && !HasAttachment
        && From is null
        && To is null
        && LastDays is null;

    /// <summary>Whether the item matches. Applied by every folder-like provider, so the
    /// filter behaves identically everywhere instead of "supporting" only what the upstream
    /// API happens to expose. <paramref name="now"/> supplies LastDays without a hidden clock.</summary>
    public bool Matches(WorkItem item, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Source ids are compared ignoring case, so "Inbox" and "inbox" select the same source.
        if (SourceIds.Count > 0 && !SourceIds.Contains(item.SourceId, StringComparer.OrdinalIgnoreCase))
            return false;

        if (UnreadOnly && item.IsRead)
            return false;

        if (HasAttachment && !item.HasAttachments)
            return false;

        //Sender and subject match against the item's own fields, not its free-text
        //haystack: "report" in a title must not match a sender filter.
        if (!ContainsIgnoreCase(item.Author, SenderContains)
            || !ContainsIgnoreCase(item.Title, SubjectContains))
        {
            return false;
        }

        //LastDays derives a lower bound from the injected clock; when set it
        //replaces the explicit From bound.
        var lowerBound = LastDays is { } days ? now.AddDays(-days) : From;

        // With LastDays = 7, anything older than exactly seven days before now fails. This holds
        // even when From is set to a later time.
        if (lowerBound is { } from && item.Timestamp < from)
            return false;

        if (To is { } to && item.Timestamp > to)
            return false;

        return MatchesKeywords(item);
    }

    private bool MatchesKeywords(WorkItem item)
    {
        var tokens = KeywordParser.Parse(Keywords);

        if (tokens.Count == 0)
            return true;

        // A token matches if it appears in Title, SearchText or Preview. A null field counts as no
        // match, not as an error.
        bool MatchesKeyword(string token) =>
            item.Title?.Contains(token, StringComparison.OrdinalIgnoreCase) == true
            || item.SearchText?.Contains(token, StringComparison.OrdinalIgnoreCase) == true
            || item.Preview?.Contains(token, StringComparison.OrdinalIgnoreCase) == true;

        // All requires every token to be found, possibly in different fields. Any stops at the
        // first hit.
        return KeywordMode == KeywordMode.All ? tokens.All(MatchesKeyword) : tokens.Any(MatchesKeyword);
    }

    /// <summary>
    /// A blank needle means the criterion is unset and passes. A set needle is trimmed, the value
    /// is not, and a null value fails.
    /// </summary>
    private static bool ContainsIgnoreCase(string? value, string? needle) =>
        string.IsNullOrWhiteSpace(needle)
        || value?.Contains(needle.Trim(), StringComparison.OrdinalIgnoreCase) == true;
}
