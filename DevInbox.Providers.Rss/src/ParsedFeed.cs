namespace DevInbox.Providers.Rss;

/// <summary>Ein geparster Feed: Titel plus Einträge.</summary>
/// <param name="Title">Feedtitel.</param>
public sealed record ParsedFeed(string Title, IReadOnlyList<FeedEntry> Entries);

/// <summary>Ein geparster Eintrag.</summary>
/// <param name="Id">ID des Eintrags.</param>
/// <param name="Published">Veröffentlichung.</param>
/// <param name="Updated">Aktualisierung.</param>
public sealed record FeedEntry(
    string Id,
    string Title,
    string? Link,
    string? Author,
    DateTimeOffset? Published,
    DateTimeOffset? Updated,
    string? Summary,
    string? Content);
