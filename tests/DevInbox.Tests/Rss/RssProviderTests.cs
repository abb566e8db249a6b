/*
 * Tests RssProvider end to end over a routed in-process HTTP handler, RssHttp, a FakeTimeProvider
 * clock and one in-memory state store. That store is shared by the feed cache and the read-state
 * store. The constructor installs routes for an RSS 2.0, an Atom, an RDF feed and a failing host;
 * Alpha answers 304 whenever an If-None-Match header arrives. Provider builds a fresh provider
 * over the same handler, clock and store, so tests can show what survives a new instance. Tests
 * advance the clock to step through cache expiry and failure backoff, and count requests per URL
 * to see which fetches happened.
 */
using System.Net;
using System.Net.Http.Headers;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Persistence;
using DevInbox.Providers.Rss;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace DevInbox.Tests.Rss;

public class RssProviderTests
{
    private const string Alpha = "https://news.example/alpha.xml";
    private const string Beta = "https://news.example/beta.atom";
    private const string Gamma = "https://news.example/gamma.rdf";
    private const string Down = "https://down.example/feed.xml";

    /// <summary>
    /// The second item has both a description teaser and content:encoded. Its pubDate is in the EST
    /// zone, which the timestamp test expects converted to UTC.
    /// </summary>
    private const string AlphaXml = """
        <rss version="2.0" xmlns:content="http://purl.org/rss/1.0/modules/content/"><channel><title>Alpha News</title>
          <item><title>Shared story</title><link>https://news.example/shared</link><guid>a-1</guid><pubDate>Mon, 14 Dec 2026 10:00:00 GMT</pubDate></item>
          <item><title>Alpha only</title><link>https://news.example/alpha-only</link><guid>a-2</guid><author>ann@news.example</author>
            <pubDate>Sun, 13 Dec 2026 09:00:00 EST</pubDate><description>Short teaser</description>
            <content:encoded><![CDATA[<p>The <b>full</b> alpha text.</p>]]></content:encoded></item>
        </channel></rss>
        """;

    /// <summary>
    /// The first entry shares title and link with Alpha's first item but is an hour newer. The
    /// second entry has only updated, and that value serves as its time.
    /// </summary>
    private const string BetaXml = """
        <feed xmlns="http://www.w3.org/2005/Atom"><title>Beta Blog</title>
          <entry><id>urn:b-1</id><title>Shared story</title><link href="https://news.example/shared"/><published>2026-12-14T11:00:00Z</published></entry>
          <entry><id>urn:b-2</id><title>Beta only</title><link rel="alternate" href="https://news.example/beta-only"/><updated>2026-12-12T08:00:00Z</updated></entry>
        </feed>
        """;

    /// <summary>
    /// RDF items sit in the RSS 1.0 default namespace and carry their time in dc:date.
    /// </summary>
    private const string GammaXml = """
        <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#" xmlns="http://purl.org/rss/1.0/" xmlns:dc="http://purl.org/dc/elements/1.1/">
          <channel rdf:about="https://news.example/gamma"><title>Gamma</title></channel>
          <item rdf:about="https://news.example/gamma-1"><title>Gamma item</title><link>https://news.example/gamma-1</link><dc:date>2026-12-11T07:00:00Z</dc:date></item>
        </rdf:RDF>
        """;

    private readonly RssHttp _http = new();
    /// <summary>
    /// All cache and backoff timings below are measured on this clock and move only through
    /// Advance.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 12, 15, 8, 0, 0, TimeSpan.Zero));
    /// <summary>
    /// One store backs both FeedCacheStore and FeedReadStore, so cached bodies and read marks
    /// outlive a provider instance.
    /// </summary>
    private readonly InMemoryStateStore _store = new();

    public RssProviderTests()
    {
        // Any conditional request gets 304; an unconditional one gets 200 with ETag "v1".
        _http.Routes[Alpha] = request => request.Headers.IfNoneMatch.Count > 0
            ? new HttpResponseMessage(HttpStatusCode.NotModified)
            : WithETag(RssHttp.Text(AlphaXml));
        _http.Routes[Beta] = _ => RssHttp.Text(BetaXml, "application/atom+xml");
        _http.Routes[Gamma] = _ => RssHttp.Text(GammaXml, "application/rdf+xml");
        _http.Routes[Down] = _ =>
        {
            var response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            // This 2-minute Retry-After is what pauses the feed in the first query test.
            response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromMinutes(2));
            return response;
        };
    }

    private static HttpResponseMessage WithETag(HttpResponseMessage response)
    {
        response.Headers.ETag = new EntityTagHeaderValue("\"v1\"");
        return response;
    }

    /// <summary>
    /// Each call builds a new provider over the shared handler, clock and store; options default to
    /// a new RssOptions unless a test passes its own.
    /// </summary>
    private RssProvider Provider(RssOptions? options = null) => new(
        new FeedFetcher(_http, options ?? new RssOptions(), _time),
        new FeedCacheStore(_store),
        new FeedReadStore(_store, 2000),
        _time,
        NullLogger<RssProvider>.Instance);

    /// <summary>
    /// The source id is the URL's last path segment, e.g. "feed.xml" for Down; the name is host
    /// plus path and the address is the full URL. This is why errors and item ids below carry
    /// segment names.
    /// </summary>
    private static PanelSource Panel(params string[] urls) =>
        new("panel", RssProvider.ProviderId, [.. urls.Select(u => new SourceRef(new Uri(u).Segments[^1], new Uri(u).Host + new Uri(u).AbsolutePath, u))]);

    [Fact]
    public async Task Query_merges_rss_atom_rdf_newest_first_with_per_feed_error_backoff_and_304_from_cache()
    {
        var provider = Provider();
        var panel = Panel(Alpha, Beta, Gamma, Down);

        var first = await provider.QueryAsync(panel, FilterDefinition.All, default);

        // The shared story appears once, from the first feed; the id stays feed-scoped.
        Assert.Equal(["Shared story", "Alpha only", "Beta only", "Gamma item"], first.Items.Select(i => i.Title));
        // Beta's copy of the shared story is newer yet dropped, so the copy from the earlier panel
        // feed wins. Its id is the source id, a colon and the guid.
        Assert.Equal("alpha.xml:a-1", first.Items[0].Id);
        // The EST pubDate of 09:00 is read as UTC-5, giving 14:00 UTC.
        Assert.Equal(new DateTimeOffset(2026, 12, 13, 14, 0, 0, TimeSpan.Zero), first.Items[1].Timestamp);
        var error = Assert.Single(first.Errors);
        // The message is the status code followed by its reason phrase.
        Assert.Equal(("feed.xml", "HTTP 503 Service Unavailable"), (error.SourceId, error.Message));
        // An empty value means the first request to Alpha carried no validator.
        Assert.Equal("", _http.Requests.First(r => r.Url == Alpha).IfNoneMatch);

        // 30 s later: the shared result has expired, the failing feed is still paused (Retry-After 2 min)
        // and the unchanged feed answers 304 to its ETag.
        _time.Advance(TimeSpan.FromSeconds(30));
        var second = await provider.QueryAsync(panel, FilterDefinition.All, default);
        // Alpha's 304 still yields the same items, so its entries come from the cached body.
        Assert.Equal(first.Items.Select(i => i.Id), second.Items.Select(i => i.Id));
        Assert.Equal("\"v1\"", _http.Requests.Last(r => r.Url == Alpha).IfNoneMatch);
        // Two requests to Alpha show the shared result expired within 30 s; Down stays at one
        // because its 2-minute pause has not run out.
        Assert.Equal(2, _http.Count(Alpha));
        Assert.Equal(1, _http.Count(Down));

        // 30 s plus 2 minutes passes the Retry-After, so Down is requested again.
        _time.Advance(TimeSpan.FromMinutes(2));
        await provider.QueryAsync(panel, FilterDefinition.All, default);
        Assert.Equal(2, _http.Count(Down));
    }

    [Fact]
    public async Task Failing_feed_without_retry_after_backs_off_doubling_minutes()
    {
        _http.Routes[Down] = _ => new HttpResponseMessage(HttpStatusCode.InternalServerError);
        var provider = Provider();
        var panel = Panel(Down);

        // Failure 1 pauses 1 min, failure 2 pauses 2 min.
        foreach (var wait in new[] { 0, 60, 119 })
        {
            _time.Advance(TimeSpan.FromSeconds(wait));
            await provider.QueryAsync(panel, FilterDefinition.All, default);
        }

        // Requests went out at 0 s and at 60 s; the third query at 179 s falls inside the 2-minute
        // pause that began at 60 s.
        Assert.Equal(2, _http.Count(Down));
        // One more second reaches 180 s, where that pause ends, so a third request goes out.
        _time.Advance(TimeSpan.FromSeconds(1));
        await provider.QueryAsync(panel, FilterDefinition.All, default);
        Assert.Equal(3, _http.Count(Down));
    }

    [Fact]
    public async Task Feed_over_the_download_cap_is_an_error_of_that_feed()
    {
        // AlphaXml is far longer than 100 bytes, so the fetch is cut off and the feed reports an
        // error instead of items.
        var provider = Provider(new RssOptions { MaxDownloadBytes = 100 });

        var result = await provider.QueryAsync(Panel(Alpha), FilterDefinition.All, default);

        Assert.Empty(result.Items);
        Assert.StartsWith("Feed is larger than", Assert.Single(result.Errors).Message);
    }

    [Fact]
    public async Task Detail_shows_feed_author_dates_and_full_content()
    {
        var provider = Provider();
        var item = (await provider.QueryAsync(Panel(Alpha), FilterDefinition.All, default)).Items.Single(i => i.Title == "Alpha only");

        var detail = await provider.GetDetailAsync(item, default);

        // The fields come in this order: feed title, the item's author element, then the
        // publication time.
        Assert.Equal(["Feed", "Author", "Published"], detail.Fields.Select(f => f.Label));
        Assert.Equal("ann@news.example", detail.Fields[1].Value);
        // content:encoded wins over the description teaser, and the text body is derived from that
        // HTML without its tags.
        Assert.Equal("<p>The <b>full</b> alpha text.</p>", detail.HtmlBody);
        Assert.Contains("The full alpha text.", detail.TextBody);
    }

    [Fact]
    public async Task Reader_view_extracts_the_linked_article_and_refuses_non_html()
    {
        // Each paragraph repeats the sentence twelve times, so the article body far outweighs the
        // short nav text the test expects to be dropped.
        var paragraph = string.Concat(Enumerable.Repeat("Readable article text about feeds and their readers. ", 12));
        _http.Routes["https://news.example/alpha-only"] = _ => RssHttp.Text(
            $"<html><head><title>Alpha only</title></head><body><nav>Menu</nav><article><h1>Alpha only</h1><p>{paragraph}</p><p>{paragraph}</p></article></body></html>",
            "text/html");
        // The shared story's link answers with a PDF content type, which GetArticleAsync refuses
        // and names in its message.
        _http.Routes["https://news.example/shared"] = _ => RssHttp.Text("%PDF-1.7", "application/pdf");
        var provider = Provider();
        var items = (await provider.QueryAsync(Panel(Alpha), FilterDefinition.All, default)).Items;

        var article = await provider.GetArticleAsync(items.Single(i => i.Title == "Alpha only"), default);

        Assert.Contains("Readable article text about feeds", article.TextBody);
        Assert.DoesNotContain("Menu", article.TextBody);
        // The Website field holds the host of the item link.
        Assert.Equal("news.example", article.Fields.Single(f => f.Label == "Website").Value);
        // Article fetches send a browser-like User-Agent.
        Assert.StartsWith("Mozilla/5.0", _http.Requests.Last().UserAgent);
        var refused = await Assert.ThrowsAsync<ArticleException>(() => provider.GetArticleAsync(items.Single(i => i.Title == "Shared story"), default));
        Assert.Equal("The link is not a web page (application/pdf).", refused.Message);
    }

    [Fact]
    public async Task Mark_read_and_mark_all_read_are_kept_in_the_state_store()
    {
        var panel = Panel(Alpha, Beta);
        var provider = Provider();
        var items = (await provider.QueryAsync(panel, FilterDefinition.All, default)).Items;

        await provider.MarkAsReadAsync(items.Single(i => i.Title == "Beta only"), true, default);
        // A fresh provider over the same store already sees the mark, so it was stored, not just
        // held in memory.
        var reloaded = (await Provider().QueryAsync(panel, FilterDefinition.All, default)).Items;
        Assert.Equal(["Beta only"], reloaded.Where(i => i.IsRead).Select(i => i.Title));

        await provider.MarkAsReadAsync(items.Single(i => i.Title == "Beta only"), false, default);
        await provider.MarkAllAsReadAsync(Panel(Alpha), default);
        reloaded = (await Provider().QueryAsync(panel, FilterDefinition.All, default)).Items;
        // Unmarking "Beta only" and marking all of Alpha read leaves exactly Alpha's two items
        // read. The shared story shown is Alpha's copy.
        Assert.Equal(["Shared story", "Alpha only"], reloaded.Where(i => i.IsRead).Select(i => i.Title));
    }

    [Fact]
    public async Task Discovery_reads_link_tags_then_probes_the_usual_paths()
    {
        // The JSON link is skipped, the rel match ignores case and extra tokens, and title and
        // href are HTML-decoded, as the expected result below shows.
        _http.Routes["https://site.example/blog/post.html"] = _ => RssHttp.Text(
            """<html><head><link rel="alternate" type="application/json" href="/feed.json"><link rel="Alternate stylesheet" type="application/rss+xml" title="Site &amp; Co" href="/feed.xml?a=1&amp;b=2"></head></html>""",
            "text/html");
        // This page has no link tags, so discovery falls back to probing paths below the URL.
        _http.Routes["https://plain.example/blog/"] = _ => RssHttp.Text("<html><body>No links</body></html>", "text/html");
        _http.Routes["https://plain.example/blog/rss.xml"] = _ => RssHttp.Text(AlphaXml);
        var provider = Provider();

        var linked = Assert.Single(await provider.DiscoverAsync(new Uri("https://site.example/blog/post.html"), default));
        Assert.Equal(new DiscoveredFeed("Site & Co", new Uri("https://site.example/feed.xml?a=1&b=2")), linked);

        var probed = Assert.Single(await provider.DiscoverAsync(new Uri("https://plain.example/blog/"), default));
        Assert.Equal(new DiscoveredFeed("Alpha News", new Uri("https://plain.example/blog/rss.xml")), probed);
        // Probing tried blog/feed/ once before blog/rss.xml answered, and it stopped before
        // reaching the site-root atom.xml.
        Assert.Equal(1, _http.Count("https://plain.example/blog/feed/"));
        Assert.Equal(0, _http.Count("https://plain.example/atom.xml"));
    }

    [Fact]
    public async Task Test_reports_title_and_count_or_the_format_error()
    {
        _http.Routes["https://news.example/page"] = _ => RssHttp.Text("<html><body>Hi</body></html>", "text/html");
        var provider = Provider();

        // The result carries the feed title and item count: two entries for Beta.
        Assert.Equal(new FeedTestResult("Beta Blog", 2), await provider.TestAsync(new Uri(Beta), default));
        var error = await Assert.ThrowsAsync<FeedFormatException>(() => provider.TestAsync(new Uri("https://news.example/page"), default));
        // An HTML page fails format detection, and the message names its root element.
        Assert.Equal("Unknown feed format (root element <html>).", error.Message);
    }

    [Fact]
    public async Task Health_is_degraded_when_some_feeds_fail_and_error_when_all_do()
    {
        var provider = Provider();
        var mixed = Panel(Alpha, Down);
        var failing = Panel(Down);
        // Both feeds are queried first, so health can judge from their latest outcome: one failing
        // feed of two gives Degraded, all failing gives Error.
        await provider.QueryAsync(mixed, FilterDefinition.All, default);

        Assert.Equal(HealthStatus.Degraded, (await provider.CheckHealthAsync(mixed, default)).Status);
        Assert.Equal(HealthStatus.Error, (await provider.CheckHealthAsync(failing, default)).Status);
        // Beta was never queried in this test and still reports Ok.
        Assert.Equal(HealthStatus.Ok, (await provider.CheckHealthAsync(Panel(Beta), default)).Status);
    }
}
