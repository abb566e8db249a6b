/*
 * Runs the GlitchTip provider against a fake HTTP handler that maps exact path-and-query strings
 * to canned answers. Routes builds those answers for one organization, including paging through
 * Link headers and a route that fails with 500. Create wires a provider to that handler, to a
 * token source and to a read store. Tests that pass one state store to several providers use it to
 * check that read marks persist and are kept per organization. The handler records every request
 * in order, so tests count them and check the query strings the provider builds.
 */
using System.Globalization;
using System.Net;
using System.Text;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Persistence;
using DevInbox.Providers.GlitchTip;
using Microsoft.Extensions.Logging.Abstractions;

namespace DevInbox.Tests.GlitchTip;

/// <summary>
/// Answers by path and query: a route is "status", "body" or "body\nLink: header"; unknown → 404,
/// a token other than "tok" → 401. Records each request.
/// </summary>
internal sealed class GlitchTipFakeHandler(Dictionary<string, string> routes) : HttpMessageHandler
{
    public List<string> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Routes are matched on path plus query exactly, so parameter order and percent-encoding
        // must be the same as in the route strings.
        var key = request.RequestUri!.PathAndQuery;
        Requests.Add(key);
        // Checked before routing, so any other token gets a 401 even for a route that exists.
        if (request.Headers.Authorization?.ToString() != "Bearer tok")
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized));
        if (!routes.TryGetValue(key, out var route))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        // A route that parses as a number is sent back as that status with no body; the route 500
        // becomes an HTTP 500.
        if (int.TryParse(route, out var status))
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)status));
        // Splits at the first Link marker only; without the marker, the whole route is the body.
        var parts = route.Split("\nLink: ", 2);
        var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(parts[0], Encoding.UTF8, "application/json") };
        // TryAddWithoutValidation keeps the Link text exactly as written.
        if (parts.Length > 1) response.Headers.TryAddWithoutValidation("Link", parts[1]);
        return Task.FromResult(response);
    }
}

/// <summary>Hands out the named GlitchTip client only.</summary>
internal sealed class GlitchTipHttpFactory(HttpMessageHandler handler) : IHttpClientFactory
{
    /// <summary>
    /// The shared handler is not disposed along with each client.
    /// </summary>
    public HttpClient CreateClient(string name) =>
        name == GlitchTipOptions.HttpClientName ? new HttpClient(handler, false) : throw new ArgumentException(name);
}

internal sealed class GlitchTipCredentials(string? token) : ICredentialStore
{
    /// <summary>
    /// The key holds only the base URL, so providers for other organizations on the same instance
    /// get the same token.
    /// </summary>
    public string? GetPassword(string key) => key == "glitchtip:https://127.0.0.1/gt" ? token : null;
    public void SetPassword(string key, string userName, string password) { }
    public void Delete(string key) { }
}

public class GlitchTipProviderTests
{
    /// <summary>
    /// The prefix of every API path, under the gt base path.
    /// </summary>
    private const string Api = "/gt/api/0/";
    /// <summary>
    /// A source for projects 1 and 2, unresolved issues only, with a level query and an
    /// environment; its text also forms the query of the issues route.
    /// </summary>
    private static readonly string Chosen = GlitchTipSources.Issues(["1", "2"], true, "level:error", "production");
    /// <summary>
    /// MaxItems 3 limits the panel to three issues.
    /// </summary>
    private static readonly PanelSource Panel = new("gt-panel", "glitchtip", [new("issues", "api, web", Chosen)], MaxItems: 3);

    /// <summary>
    /// count is a string, as the API sends it; lastSeen gives only the hour and minute, with
    /// microseconds added. Three dollar signs are needed because the JSON ends in two closing
    /// braces.
    /// </summary>
    private static string Issue(int id, string lastSeen, string level, string status, string count, int project) =>
        $$$"""{"id":{{{id}}},"shortId":"API-{{{id}}}","title":"Boom {{{id}}}","culprit":"app.main","level":"{{{level}}}","status":"{{{status}}}","count":"{{{count}}}","userCount":3,"firstSeen":"2026-12-01T08:00:00Z","lastSeen":"2026-12-10T{{{lastSeen}}}:00.123456Z","permalink":"https://127.0.0.1/gt/acme/issues/{{{id}}}","project":{"id":{{{project}}},"name":"proj{{{project}}}","slug":"proj{{{project}}}"}}""";

    /// <summary>
    /// A Link value with a previous and a next link; results tells whether the next page holds
    /// anything.
    /// </summary>
    private static string Next(string url, bool results) => $"\nLink: <https://127.0.0.1{url}>; rel=\"previous\"; results=\"false\"; cursor=\"p0\", <https://127.0.0.1{url}>; rel=\"next\"; results=\"{(results ? "true" : "false")}\"; cursor=\"c\"";

    private static Dictionary<string, string> Routes(string org = "acme")
    {
        // The first page: the source's query followed by limit=3, the panel maximum.
        var issues = $"{Api}organizations/{org}/issues/?{Chosen}&limit=3";
        // Page one holds issues 1 and 2 and page two holds 3 and 4, each with a next link that
        // claims more results. By lastSeen the order is 2 at 11:00, 3 at 10:00, 1 at 09:00 and 4
        // at 08:00. The projects route links onward with results false, and the staging count
        // route answers 500.
        return new()
        {
            [issues] = $"[{Issue(1, "09:00", "fatal", "unresolved", "1234", 1)},{Issue(2, "11:00", "info", "ignored", "7", 2)}]" + Next(issues + "&cursor=c2", true),
            [issues + "&cursor=c2"] = $"[{Issue(3, "10:00", "error", "unresolved", "5", 1)},{Issue(4, "08:00", "error", "unresolved", "5", 1)}]" + Next(issues + "&cursor=c3", true),
            [$"{Api}issues/1/"] = Issue(1, "09:00", "fatal", "unresolved", "1234", 1),
            [$"{Api}issues/1/events/latest/"] = """
                {"eventID":"e1","dateCreated":"2026-12-10T11:00:00Z","title":"Boom","tags":[{"key":"environment","value":"production"},["release","1.2.3"]],
                 "entries":[{"type":"exception","data":{"values":[
                   {"type":"KeyError","value":"'id'","stacktrace":{"frames":[{"filename":"lib.py","lineNo":5,"inApp":false},{"filename":"db.py","lineNo":30,"function":"load","inApp":true,"context":[[29,"x = 1"],[30,"row['id']"]]}]}},
                   {"type":"ValueError","value":"bad row","stacktrace":{"frames":[{"filename":"main.py","lineNo":10,"function":"main"},{"filename":"handler.py","lineNo":20,"function":"handle"}]}}]}},
                  {"type":"request","data":{"url":"https://app.example/x","method":"POST"}},
                  {"type":"breadcrumbs","data":{"values":[{"timestamp":"2026-12-10T10:59:00Z","category":"http","message":"GET /api"},{"category":"query","message":"SELECT 1"}]}}]}
                """,
            [$"{Api}organizations/"] = """[{"id":1,"slug":"acme","name":"Acme"}]""",
            [$"{Api}organizations/{org}/projects/"] = """[{"id":1,"name":"api","slug":"api","platform":"python"}]""" + Next($"{Api}organizations/{org}/projects/?cursor=p2", false),
            [$"{Api}organizations/{org}/issues/?query=is%3Aunresolved&limit=100"] = $"[{Issue(5, "07:00", "error", "unresolved", "1", 1)},{Issue(6, "07:00", "error", "unresolved", "1", 2)}]",
            [$"{Api}organizations/{org}/issues/?query=is%3Aunresolved&environment=staging&limit=100"] = "500",
        };
    }

    /// <summary>
    /// The base URL ends in a slash, the same form the URL-parsing test expects back.
    /// </summary>
    private static GlitchTipOptions Options(string org = "acme") => new() { BaseUrl = new("https://127.0.0.1/gt/"), Organization = org };

    private static (GlitchTipProvider Provider, GlitchTipFakeHandler Handler) Create(IStateStore? state = null, string org = "acme", string? token = "tok")
    {
        // Invariant UI culture, so formatted badge text is the same on every machine.
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        var handler = new GlitchTipFakeHandler(Routes(org));
        // Each provider gets its own handler with routes for the given organization, so Requests
        // counts only that provider's calls.
        var provider = new GlitchTipProvider(new GlitchTipClientFactory(new GlitchTipHttpFactory(handler)), new GlitchTipCredentials(token),
            new GlitchTipReadStore(state ?? new InMemoryStateStore()), NullLogger<GlitchTipProvider>.Instance);
        provider.Configure(Options(org));
        return (provider, handler);
    }

    [Fact]
    public async Task Panel_pages_issues_of_chosen_projects_up_to_max_with_level_status_and_count_badges()
    {
        var (provider, handler) = Create();

        var result = await provider.QueryAsync(Panel, new FilterDefinition(), default);

        // Page one gives issues 1 and 2 and page two gives 3 and 4, four in all. The oldest, 4, is
        // dropped to meet the maximum and the rest come newest first: 2, 3, 1. Only two requests
        // are sent, although page two still links onward.
        Assert.Equal(["2", "3", "1"], result.Items.Select(i => i.Id));
        Assert.Equal(2, handler.Requests.Count);
        // The chosen projects become repeated project parameters, the unresolved status is joined
        // to the level query, and the limit is the panel maximum.
        Assert.Contains("project=1&project=2&query=is%3Aunresolved%20level%3Aerror&environment=production&limit=3", handler.Requests[0]);
        // The badges are the project name, then level and status unless they are error and
        // unresolved, then the count. Issue 1's 1234 is shown as ×1.2k and issue 3's 5 as ×5.
        Assert.Equal(["proj2", "Info", "Ignored", "×7"], result.Items[0].Badges.Select(b => b.Text));
        Assert.Equal(["proj1", "×5"], result.Items[1].Badges.Select(b => b.Text));
        var first = result.Items[2];
        Assert.Equal(["proj1", "Fatal", "×1.2k"], first.Badges.Select(b => b.Text));
        Assert.Equal(BadgeKind.Error, first.Badges[1].Kind);
        Assert.Equal("https://127.0.0.1/gt/acme/issues/1", first.Url);
    }

    [Fact]
    public async Task Detail_shows_exception_chain_crash_frame_first_request_tags_and_breadcrumbs()
    {
        var (provider, _) = Create();
        // Issue 1's detail is answered from its issue route and its latest-event route.
        var item = (await provider.QueryAsync(Panel, new FilterDefinition(), default)).Items.Single(i => i.Id == "1");

        var detail = await provider.GetDetailAsync(item, default);

        var html = detail.HtmlBody!;
        // Exceptions are shown from last to first, so ValueError leads and KeyError follows as its
        // cause. Within each, frames are also shown last to first, so handler.py comes before
        // main.py and db.py comes before lib.py.
        Assert.True(html.IndexOf("ValueError: bad row", StringComparison.Ordinal) < html.IndexOf("Caused by: KeyError", StringComparison.Ordinal));
        Assert.True(html.IndexOf("handler.py:20", StringComparison.Ordinal) < html.IndexOf("main.py:10", StringComparison.Ordinal));
        Assert.True(html.IndexOf("db.py:30", StringComparison.Ordinal) < html.IndexOf("lib.py:5", StringComparison.Ordinal));
        // The context line whose number equals the frame's line is bold, padded and HTML-encoded,
        // so the quote becomes &#39;.
        Assert.Contains("<b>   30  row[&#39;id&#39;]</b>", html);
        Assert.Contains("POST https://app.example/x", html);
        // Tags come both as key and value objects and as two-element arrays; the release from the
        // array form still reaches the table.
        Assert.Contains("<td>1.2.3</td>", html);
        // Breadcrumbs are listed in reverse of the event's order.
        Assert.True(html.IndexOf("SELECT 1", StringComparison.Ordinal) < html.IndexOf("GET /api", StringComparison.Ordinal));
        // The environment tag is also lifted into a detail field.
        Assert.Contains(new DetailField("Environment", "production"), detail.Fields);
        // The plain-text body carries the same exception chain.
        Assert.Contains("Caused by: KeyError", detail.TextBody);
    }

    [Fact]
    public async Task Read_state_is_kept_per_instance_organization_and_issue_and_mark_all_marks_the_panel()
    {
        var state = new InMemoryStateStore();
        var (provider, _) = Create(state);
        var items = (await provider.QueryAsync(Panel, new FilterDefinition(), default)).Items;
        await provider.MarkAsReadAsync(items.Single(i => i.Id == "1"), true, default);

        // A second provider on the same store sees only issue 1 as read.
        var again = await Create(state).Provider.QueryAsync(Panel, new FilterDefinition(), default);
        Assert.Equal(["1"], again.Items.Where(i => i.IsRead).Select(i => i.Id));
        // A provider for another organization on the same instance sees no read rows, so marks are
        // kept per organization.
        var otherOrg = await Create(state, "other").Provider.QueryAsync(Panel, new FilterDefinition(), default);
        Assert.DoesNotContain(otherOrg.Items, i => i.IsRead);

        var (restarted, _) = Create(state);
        // The fresh provider queries the panel before marking all, and a further provider then
        // finds every listed row read.
        await restarted.QueryAsync(Panel, new FilterDefinition(), default);
        await restarted.MarkAllAsReadAsync(Panel, default);
        Assert.All((await Create(state).Provider.QueryAsync(Panel, new FilterDefinition(), default)).Items, i => Assert.True(i.IsRead));
    }

    [Fact]
    public async Task Pasted_api_url_is_parsed_token_tested_and_organizations_listed()
    {
        // A pasted URL without a scheme is read as https; it is cut at api/0 for the base URL, and
        // the segment after organizations gives the slug.
        Assert.True(GlitchTipOptions.TryParseUrl("127.0.0.1/gt/api/0/organizations/acme/issues/", out var baseUrl, out var org));
        Assert.Equal(("https://127.0.0.1/gt/", "acme"), (baseUrl!.ToString(), org));
        // A plain http address is refused.
        Assert.False(GlitchTipOptions.TryParseUrl("http://127.0.0.1/gt/", out _, out _));

        var (provider, handler) = Create();
        // With an empty organization, the connection test needs only the base URL and lists the
        // organizations.
        var options = new GlitchTipOptions { BaseUrl = baseUrl, Organization = "" };
        var organization = Assert.Single(await provider.TestConnectionAsync(options, "tok", default));
        Assert.Equal(("1", "acme", "Acme"), (organization.Id, organization.Slug, organization.Name));

        // A wrong token reaches the server and is rejected with a 401. A null token fails before
        // any request, as the unchanged request count shows.
        await Assert.ThrowsAsync<GlitchTipAuthenticationException>(() => provider.TestConnectionAsync(options, "wrong", default));
        var requests = handler.Requests.Count;
        await Assert.ThrowsAsync<GlitchTipAuthenticationException>(() => provider.TestConnectionAsync(options, null, default));
        Assert.Equal(requests, handler.Requests.Count);
    }

    [Fact]
    public async Task Projects_stop_at_a_link_without_results_count_reads_an_address_and_health_reports_rejected_token()
    {
        var (provider, handler) = Create();

        // The projects page links onward but with results false, so paging stops after one
        // request.
        Assert.Equal(["api"], (await provider.GetProjectsAsync(default)).Select(p => p.Slug));
        Assert.Single(handler.Requests);
        // No projects and no query give the unresolved-only route with limit 100, whose two issues
        // are counted.
        Assert.Equal(2, await provider.CountAsync(GlitchTipSources.Issues([], true, null, null), default));
        // An empty query with environment staging hits the route answered with 500, which surfaces
        // as GlitchTipException carrying the status.
        var failed = await Assert.ThrowsAsync<GlitchTipException>(() => provider.CountAsync(GlitchTipSources.Issues([], true, "", "staging"), default));
        Assert.Equal(500, failed.StatusCode);
        Assert.Equal(HealthStatus.Ok, (await provider.CheckHealthAsync(Panel, default)).Status);

        // Any token other than tok gets a 401 from the handler, and the health message names that
        // status.
        var rejected = await Create(token: "revoked").Provider.CheckHealthAsync(Panel, default);
        Assert.Equal(HealthStatus.Error, rejected.Status);
        Assert.Contains("401", rejected.Message);
        var unconfigured = Create().Provider;
        // Configured with null, the provider has no options, and health reports an error.
        unconfigured.Configure(null);
        Assert.Equal(HealthStatus.Error, (await unconfigured.CheckHealthAsync(Panel, default)).Status);
    }
}
