/*
 * Parses Jira timestamps and declares the response shapes JiraClient uses for cloud searches,
 * worklogs and counts.
 */
using System.Globalization;

namespace DevInbox.Providers.Jira;

internal static class JiraDate {
    /// <summary>
    /// Jira writes e.g. "2026-07-01T09:12:00.000+0200"; .NET needs the colon in the timezone offset.
    /// </summary>
    public static DateTimeOffset? Parse(string? value) {
        if (string.IsNullOrWhiteSpace(value)) {
            return null;
        }
        var trimmed = value.Trim();
        // Rewrites a trailing four-digit offset so .NET can read it: "...+0200" becomes
        // "...+02:00". A value that already has a colon fails the digit check and is left
        // unchanged.
        if (trimmed.Length > 5 &&
            (trimmed[^5] == '+' || trimmed[^5] == '-') &&
            trimmed[^4..].All(char.IsAsciiDigit)) {
            trimmed = trimmed[..^2] + ":" + trimmed[^2..];
        }
        // AssumeUniversal treats a value without an offset as UTC; anything unparsable returns
        // null instead of throwing.
        return DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
            out var parsed) ? parsed : null;
    }
}

public sealed class JiraEnhancedSearchResult {
    public List<JiraIssue> Issues { get; set; } = [];
    public string? NextPageToken { get; set; }
    /// <summary>
    /// SearchAsync ends paging when this is true, even if a token is present.
    /// </summary>
    public bool IsLast { get; set; }
}

public sealed class JiraWorklog {
    /// <summary>
    /// Only gives the worklog response a type; AddWorklogAsync discards it.
    /// </summary>
    public string? Id { get; set; }
}

public sealed class JiraCount {
    /// <summary>
    /// Stays 0 when the response has no count key.
    /// </summary>
    public int Count { get; set; }
}
