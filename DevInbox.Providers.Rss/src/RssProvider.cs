using System.Collections.Concurrent;
using System.Text.RegularExpressions;

using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using Microsoft.Extensions.Logging;

namespace DevInbox.Providers.Rss;

/// <summary>Feed provider: a panel source is a list of RSS/Atom feeds.</summary>
public sealed partial class RssProvider(
    IFeedFetcher fetcher,
    FeedCacheStore cache,
    FeedReadStore readState,
    TimeProvider time,
    ILogger<RssProvider> logger) : ISourceProvider, IReadStateSource, IFeedDiscovery, IArticleSource {
    public const string ProviderId = "rss";

    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(1);

    /// <summary>A server's Retry-After is honoured only up to this cap: no host may lock us out for days.</summary>
    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromHours(6);

    /// <summary>
    /// Keyed by feed id; states are never removed, so backoff and first-seen times outlive a panel.
    /// </summary>
    private readonly ConcurrentDictionary<string, FeedState> _feeds = new(StringComparer.Ordinal);

    public string Id => ProviderId;
    public string DisplayName => "RSS/Atom";
    public ProviderKind Kind => ProviderKind.Feed;
    public FilterSchema FilterSchema => FilterSchema.Feed;

    public async Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition filter, CancellationToken ct) {
        ArgumentNullException.ThrowIfNull(source);
        var multiFeed = source.Sources.Count > 1;
        // Task.WhenAll keeps the order of source.Sources, which the duplicate rule below relies
        // on.
        var loaded = await Task.WhenAll(source.Sources.Select(feed => LoadFeedAsync(feed, ct))).ConfigureAwait(false);

        var all = new List<WorkItem>();
        var errors = new List<SourceError>();
        foreach (var (feed, state) in loaded) {
            if (state.LastError is { } error)
                errors.Add(new(feed.Id, feed.Name, error));
            var read = readState.ReadIds(feed.Id);
            all.AddRange(state.Entries.Select(e => ToWorkItem(feed, state, e, read.Contains(e.Id), multiFeed)));
        }
        // Same article in several feeds: first occurrence (list order = feed order) wins. The article is
        // known by its link (the Id is feed-scoped), else by its Id
        var items = all
            .GroupBy(i => i.Url ?? i.Id, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderByDescending(i => i.Timestamp)
            .Take(source.MaxItems)
            .ToList();
        return new(items, errors);
    }

    public Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct) {
        ArgumentNullException.ThrowIfNull(item);
        var (feed, entry) = Find(item);

        var fields = new List<DetailField> { new("Feed", item.SourceName ?? feed.Title) };
        if (!string.IsNullOrWhiteSpace(entry.Author))
            fields.Add(new("Author", entry.Author));
        if (entry.Published is { } published)
            fields.Add(DetailField.ForDate("Published", published));
        if (entry.Updated is { } updated)
            fields.Add(DetailField.ForDate("Updated", updated));

        // Full content is preferred here, while the preview in ToWorkItem prefers the summary.
        var body = entry.Content ?? entry.Summary;
        return Task.FromResult(new ItemDetail(item, fields, body, HtmlText.ToPlainText(body)) {
            HasRemoteContent = HtmlText.HasRemoteResources(body)
        });
    }

    /// <summary>Fetches the linked web article and extracts its readable content. An item without a web link is rejected.</summary>
    public async Task<ItemDetail> GetArticleAsync(WorkItem item, CancellationToken ct) {
        ArgumentNullException.ThrowIfNull(item);
        // Extraction is expensive with large pages (readability scoring), so the result is kept; the entry may be gone from the cache afterwards, so we build on the item, not on the feed
        if (_articles.TryGetValue(item.Id, out var cached))
            return cached with { Item = item };
        if (!Uri.TryCreate(item.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps)
            throw new ArticleException("The item has no web link.", null);

        var started = time.GetTimestamp();
        var html = await fetcher.FetchPageAsync(url, ct).ConfigureAwait(false);
        // The link yields something other than HTML (a PDF, a binary download): there is no page to extract from
        if (html.MediaType is { } media && !media.Contains("html", StringComparison.OrdinalIgnoreCase))
            throw new ArticleException($"The link is not a web page ({media}).", null);
        // When the fetcher reports a final address, it is the base for extraction and the Website
        // field.
        var finalUrl = html.FinalUrl ?? url;
        // The token only keeps the work from starting; a running extraction is not interrupted.
        var article = await Task.Run(() => ExtractArticle(finalUrl, html.Data), ct).ConfigureAwait(false);

        // A full-text feed already carries the article: if the page hands over less than that, the extraction failed
        var feedLength = FindFeedEntry(item) is { } feedEntry ? HtmlText.ToPlainText(feedEntry.Content ?? feedEntry.Summary).Length : 0;
        // Example: a feed text of 1000 characters needs at least 600 from the page. Feeds under
        // 500 characters, or an entry no longer loaded (length 0), skip the check.
        if (feedLength >= 500 && (article.TextContent?.Length ?? 0) < feedLength * 0.6)
            throw new ArticleException("The page yields less text than the feed itself.", null);
        logger.LogInformation("Article from {Host} extracted ({Ms} ms)", finalUrl.Host, time.GetElapsedTime(started).TotalMilliseconds);

        var fields = new List<DetailField>();
        fields.Add(new("Feed", item.SourceName ?? string.Empty));
        fields.Add(new("Website", finalUrl.Host));
        var author = !string.IsNullOrWhiteSpace(article.Author) ? article.Author
            : string.IsNullOrWhiteSpace(article.Byline) ? null : article.Byline;
        if (!string.IsNullOrWhiteSpace(author ?? item.Author))
            fields.Add(new("Author", (author ?? item.Author)!.Trim()));
        // The dates come from the feed item, not from the page
        fields.Add(DetailField.ForDate("Published", item.Timestamp));
        if (item.Updated is { } updated)
            fields.Add(DetailField.ForDate("Updated", updated));

        var result = new ItemDetail(item, fields, article.Content, article.TextContent) {
            HasRemoteContent = HtmlText.HasRemoteResources(article.Content)
        };
        // The cache is bounded by clearing it whole at 50 entries, not by evicting single ones.
        if (_articles.Count >= 50)
            _articles.Clear();
        _articles[item.Id] = result;
        return result;
    }

    internal static SmartReader.Article ExtractArticle(Uri url, byte[] html) {
        using var stream = new MemoryStream(html);
        var reader = new SmartReader.Reader(url.ToString(), stream) { Debug = false, Logging = SmartReader.ReportLevel.Issue };
        SmartReader.Article article;
        try {
            article = reader.GetArticle();
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            // A failure inside the parser means the page cannot be read
            throw new ArticleException("The page could not be parsed.", ex);
        }
        if (!article.IsReadable || string.IsNullOrWhiteSpace(article.Content))
            throw new ArticleException("No readable article found on the page (paywall or page that needs JavaScript?).", null);
        return article;
    }

    /// <summary>
    /// Keyed by item id alone, across all feeds.
    /// </summary>
    private readonly ConcurrentDictionary<string, ItemDetail> _articles = new(StringComparer.Ordinal);

    public Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct) {
        ArgumentNullException.ThrowIfNull(source);
        // Feeds never loaded count as healthy; only a recorded error counts.
        var failing = source.Sources.Count(s => _feeds.TryGetValue(s.Id, out var state) && state.LastError is not null);
        return Task.FromResult(failing == 0
            ? ProviderHealth.Ok
            : failing == source.Sources.Count
                ? new ProviderHealth(HealthStatus.Error, "All feeds failed.")
                : new ProviderHealth(HealthStatus.Degraded, $"{failing} feed(s) failed."));
    }

    public Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct) {
        ArgumentNullException.ThrowIfNull(item);
        // The entry's Updated value is stored along with its id.
        readState.SetRead(item.SourceId, [(item.Id, item.Updated)], read);
        return Task.CompletedTask;
    }

    public Task MarkAllAsReadAsync(PanelSource source, CancellationToken ct) {
        ArgumentNullException.ThrowIfNull(source);
        // Only currently loaded entries can be marked: whatever scrolls in later stays a new event
        foreach (var feed in source.Sources)
            if (_feeds.TryGetValue(feed.Id, out var state))
                readState.SetRead(feed.Id, state.Entries.Select(e => (e.Id, e.Updated)), true);
        return Task.CompletedTask;
    }

    private async Task<(SourceRef Feed, FeedState State)> LoadFeedAsync(SourceRef feed, CancellationToken ct) {
        var state = _feeds.GetOrAdd(feed.Id, _ => new FeedState());
        // One gate per feed id; GetOrAdd above makes all callers share the same state. A cancelled
        // wait throws before the try, so no release is owed.
        await state.Gate.WaitAsync(ct).ConfigureAwait(false);
        try {
            var now = time.GetUtcNow();
            // No hammering a failing feed, and parallel queries share the last result for a few seconds
            if (state.NextAttempt is { } nextAttempt && now < nextAttempt)
                return (feed, state);
            // Only a successful fetch is shared for 20 seconds; after an error this check is
            // skipped and the backoff above decides.
            if (state.LastFetch is { } last && now - last < TimeSpan.FromSeconds(20) && state.LastError is null)
                return (feed, state);

            // An invalid address sets no NextAttempt, so it is checked again on every query
            // without a request.
            if (!Uri.TryCreate(feed.Address, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps) {
                state.LastError = "Invalid feed URL.";
                return (feed, state);
            }

            var started = time.GetTimestamp();
            try {
                // Validators are sent only once this state holds entries: a NotModified answer to
                // a first load would otherwise leave the feed empty.
                var validators = state.HasData ? cache.Get(feed.Id) : null;
                switch (await fetcher.FetchAsync(url, validators, ct).ConfigureAwait(false)) {
                    case FetchResult.NotModified:
                        logger.LogInformation("Feed {Host} not modified ({Ms} ms)", url.Host, time.GetElapsedTime(started).TotalMilliseconds);
                        break;
                    case FetchResult.Content { Data: var data, Validators: var fresh }:
                        var parsed = FeedParser.Parse(data, feed.Id);
                        Apply(state, parsed, now);
                        cache.Set(feed.Id, fresh);
                        logger.LogInformation("Feed {Host} loaded: {Count} items ({Ms} ms)", url.Host, parsed.Entries.Count, time.GetElapsedTime(started).TotalMilliseconds);
                        break;
                }
                // NotModified counts as success too and clears the error, the failure count and
                // the pause.
                state.LastError = null;
                state.Failures = 0;
                state.NextAttempt = null;
                state.LastFetch = now;
            } catch (Exception ex) when (ex is FeedFetchException or FeedFormatException) {
                state.Failures++;
                state.LastError = ex.Message;
                // Ever longer pauses, doubling minutes, at most an hour; a server's Retry-After wins, up to its cap
                var backoff = TimeSpan.FromMinutes(Math.Min(MaxBackoff.TotalMinutes, Math.Pow(2, state.Failures - 1)));
                if (ex is FeedFetchException { RetryAfter: { } retryAfter } && retryAfter > TimeSpan.Zero)
                    backoff = retryAfter < MaxRetryAfter ? retryAfter : MaxRetryAfter;
                state.NextAttempt = now + backoff;
                logger.LogWarning("Feed {Host} failed (HTTP {Status}, {Error}), next attempt in {Backoff}",
                    url.Host, ex is FeedFetchException { Status: { } status } ? (int)status : 0, ex.GetType().Name, backoff);
            }
            return (feed, state);
        } finally {
            state.Gate.Release();
        }
    }

    private static void Apply(FeedState state, ParsedFeed parsed, DateTimeOffset now) {
        state.Title = parsed.Title;
        foreach (var entry in parsed.Entries)
            state.FirstSeen.TryAdd(entry.Id, now);
        state.Entries = parsed.Entries;
        state.HasData = true;
        // Collect garbage: once the set grows large, entries no longer in the feed are forgotten
        if (state.FirstSeen.Count > 5000) {
            var keep = parsed.Entries.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var key in state.FirstSeen.Keys.Where(k => !keep.Contains(k)).ToList())
                state.FirstSeen.TryRemove(key, out _);
        }
    }

    private static WorkItem ToWorkItem(SourceRef feed, FeedState state, FeedEntry entry, bool isRead, bool multiFeed) {
        // Without a published date, the time the entry was first seen stands in
        var timestamp = entry.Published ?? state.FirstSeen.GetValueOrDefault(entry.Id);
        var plain = HtmlText.ToPlainText(entry.Summary ?? entry.Content);
        // The search looks at everything that is in the item, not only at what fits into the panel preview
        var searchText = entry.Content is null ? plain : HtmlText.ToPlainText(entry.Content);
        return new(
            ProviderId,
            feed.Id,
            entry.Id,
            entry.Title is { Length: > 0 } t ? t : UiText.Pick("(ohne Titel)", "(no title)"),
            timestamp,
            entry.Author,
            entry.Link,
            isRead,
            multiFeed ? [new(feed.Name, BadgeKind.Neutral)] : [])
        {
            Updated = entry.Updated,
            Preview = HtmlText.FirstLine(plain, 200),
            SourceName = feed.Name,
            SearchText = searchText.Length > 4000 ? searchText[..4000] : searchText
        };
    }

    private (FeedState Feed, FeedEntry Entry) Find(WorkItem item) {
        if (_feeds.TryGetValue(item.SourceId, out var state) && state.Entries.FirstOrDefault(e => e.Id == item.Id) is { } entry)
            return (state, entry);
        // Reached when a reload dropped the entry or the feed was never loaded.
        throw new InvalidOperationException("The feed item is no longer available.");
    }

    private FeedEntry? FindFeedEntry(WorkItem item)
        => _feeds.TryGetValue(item.SourceId, out var state) ? state.Entries.FirstOrDefault(e => e.Id == item.Id) : null;

    /// <summary>Reads the address: a feed is offered itself, a page by the feeds it links or, failing that, by a feed at a usual location.</summary>
    public async Task<IReadOnlyList<DiscoveredFeed>> DiscoverAsync(Uri url, CancellationToken ct) {
        ArgumentNullException.ThrowIfNull(url);
        // No validators are sent, so only Content counts; fetch errors are not caught here, unlike
        // in the probing below.
        if (await fetcher.FetchAsync(url, null, ct).ConfigureAwait(false) is not FetchResult.Content { Data: var data })
            return [];

        if (FeedParser.LooksLikeFeed(data)) {
            var parsed = FeedParser.Parse(data, "test");
            return [new(parsed.Title.Length > 0 ? parsed.Title : url.Host, url)];
        }
        // Feed links are searched in a UTF-8 decoding of the bytes.
        var html = System.Text.Encoding.UTF8.GetString(data);
        var found = FindFeedLinks(html, url);
        // No feed links on the page: many sites have feeds without announcing them, so the usual locations are tried
        return found.Count > 0 ? found : await ProbeCommonFeedPathsAsync(url, ct).ConfigureAwait(false);
    }

    /// <summary>Conventional feed locations in the page's directory and at the server root, most common first: feed/, then the typical file names.</summary>
    internal static IReadOnlyList<Uri> CommonFeedCandidates(Uri page) {
        ArgumentNullException.ThrowIfNull(page);
        var directory = page.AbsolutePath.EndsWith('/') ? page : new Uri(page, "./");
        var paths = new[] { "feed/", "rss.xml", "atom.xml", "index.xml", "feed.xml", "rss/" };
        var candidates = paths.Select(p => new Uri(directory, p)).ToList();
        // The server root too, unless the directory already is it
        if (directory.AbsolutePath != "/")
            candidates.AddRange(paths.Select(p => new Uri(new Uri(page, "/"), p)));
        // At the root both lists coincide; Distinct keeps each address once, at most 12 requests.
        return candidates.Distinct().ToList();
    }

    /// <summary>First conventional location that answers with a feed. One request per candidate, in order: the first hit wins, the rest stay unasked.</summary>
    private async Task<IReadOnlyList<DiscoveredFeed>> ProbeCommonFeedPathsAsync(Uri page, CancellationToken ct) {
        // Requests are sequential, so a hit early in the list saves the rest.
        foreach (var candidate in CommonFeedCandidates(page)) {
            try {
                if (await fetcher.FetchAsync(candidate, null, ct).ConfigureAwait(false) is FetchResult.Content { Data: var data }
                    && FeedParser.LooksLikeFeed(data)) {
                    var parsed = FeedParser.Parse(data, "test");
                    return [new(parsed.Title.Length > 0 ? parsed.Title : candidate.Host, candidate)];
                }
            } catch (Exception ex) when (ex is FeedFetchException or FeedFormatException) {
                // This location does not work, the next may
            }
        }
        return [];
    }

    /// <summary>Checks the address and returns the feed's title and entry count.</summary>
    public async Task<FeedTestResult> TestAsync(Uri url, CancellationToken ct) {
        ArgumentNullException.ThrowIfNull(url);
        var result = await fetcher.FetchAsync(url, null, ct).ConfigureAwait(false);
        // NotModified cannot come back without validators; any non-content result is reported as a
        // fetch failure.
        if (result is not FetchResult.Content { Data: var data })
            throw new FeedFetchException("No content.");
        var parsed = FeedParser.Parse(data, "test");
        return new(parsed.Title, parsed.Entries.Count);
    }

    /// <summary>Feed links from an HTML page.</summary>
    public static IReadOnlyList<DiscoveredFeed> FindFeedLinks(string html, Uri baseUrl) {
        ArgumentNullException.ThrowIfNull(html);
        var found = new List<DiscoveredFeed>();
        try {
            foreach (Match tag in LinkTag().Matches(html)) {
                var attributes = Attributes(tag.Value);
                // rel is a space-separated token list, matched token by token and
                // case-insensitively.
                if (!attributes.TryGetValue("rel", out var rel) || !rel.Split(' ').Contains("alternate", StringComparer.OrdinalIgnoreCase))
                    continue;
                if (!attributes.TryGetValue("type", out var type))
                    continue;
                // JSON Feeds are no source type for this provider: offering one would only fail later
                if (!type.Contains("rss+xml", StringComparison.OrdinalIgnoreCase)
                    && !type.Contains("atom+xml", StringComparison.OrdinalIgnoreCase)
                    && !type.Contains("rdf+xml", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Entities such as &amp; are decoded first; a relative href resolves against the
                // page address.
                if (!attributes.TryGetValue("href", out var href) || !Uri.TryCreate(baseUrl, System.Net.WebUtility.HtmlDecode(href), out var feedUrl))
                    continue;
                if (feedUrl.Scheme != Uri.UriSchemeHttp && feedUrl.Scheme != Uri.UriSchemeHttps)
                    continue;
                // Duplicate links keep their first title.
                if (found.Exists(f => f.Url == feedUrl))
                    continue;
                // Without a title attribute the address itself is shown.
                var title = attributes.TryGetValue("title", out var t) ? System.Net.WebUtility.HtmlDecode(t) : feedUrl.ToString();
                found.Add(new(title, feedUrl));
            }
        } catch (RegexMatchTimeoutException) {
            // Hostile pages must not stall the dialog; whatever was found up to here stays
        }
        return found;
    }

    private static Dictionary<string, string> Attributes(string tag) {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Attribute().Matches(tag))
            result.TryAdd(m.Groups["name"].Value,
                m.Groups["dq"].Success ? m.Groups["dq"].Value
                : m.Groups["sq"].Success ? m.Groups["sq"].Value
                : m.Groups["uq"].Value);
        return result;
    }

    [GeneratedRegex(@"<link\b[^>]*>", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex LinkTag();

    /// <summary>
    /// Values may be double-quoted, single-quoted or unquoted; an unquoted value ends at whitespace
    /// or '&gt;'.
    /// </summary>
    [GeneratedRegex("(?<name>[a-zA-Z-]+)\\s*=\\s*(?:\"(?<dq>[^\"]*)\"|'(?<sq>[^']*)'|(?<uq>[^\\s>]+))", RegexOptions.None, 1000)]
    private static partial Regex Attribute();

    private sealed class FeedState {
        /// <summary>Serializes the loads: parallel panel queries share a single request.</summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public bool HasData { get; set; }
        public IReadOnlyList<FeedEntry> Entries { get; set; } = [];
        public ConcurrentDictionary<string, DateTimeOffset> FirstSeen { get; } = new(StringComparer.Ordinal);
        public string Title { get; set; } = string.Empty;
        public string? LastError { get; set; }
        public int Failures { get; set; }
        public DateTimeOffset? NextAttempt { get; set; }
        public DateTimeOffset? LastFetch { get; set; }
    }
}
