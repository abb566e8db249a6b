/*
 * Checks JiraProvider against a fake HTTP server: paging on a server install by startAt and on the
 * cloud by page token, issue detail rendering, key or text search, worklog formatting, connection
 * tests per auth mode, the pause after a 401, read marks tied to the update time, and how error
 * replies become messages. Each test builds a JiraTestKit, registers canned replies by method and
 * path, runs provider calls, then checks the results and the recorded requests' bodies and
 * Authorization headers. Replies built by handlers are computed per request, so changing a
 * captured variable changes later answers.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using DevInbox.Core.Models;
using DevInbox.Providers.Jira;

namespace DevInbox.Tests.Jira;

public sealed class JiraProviderTests
{
    /// <summary>
    /// The issue fields requested for lists; detail requests append description, comment and
    /// timetracking.
    /// </summary>
    private const string Fields = "summary,status,priority,assignee,reporter,issuetype,updated,created,project,labels,duedate";

    /// <summary>
    /// Parses a recorded request's JSON body so tests can read jql, startAt or maxResults.
    /// </summary>
    private static JsonElement Body(JiraRequest request) => JsonDocument.Parse(request.Body).RootElement;

    /// <summary>
    /// With no queries given, the panel gets one source "q1" for "project = P".
    /// </summary>
    private static PanelSource Panel(int max = 200, params SourceRef[] queries)
        => new("panel", JiraProvider.ProviderId, queries.Length > 0 ? queries : [new SourceRef("q1", "Mine", "project = P")], max);

    [Fact]
    public async Task Query_pages_a_server_by_startAt_and_the_cloud_by_token_newest_first()
    {
        var server = new JiraTestKit();
        // The first page, startAt 0, returns two of three issues; any later request gets the
        // third.
        server.Server.On("POST /jira/rest/api/2/search", body => JiraFakeServer.Json(body.Contains("\"startAt\":0")
            ? $$"""{"total":3,"issues":[{{JiraTestKit.Issue("P-1", "2026-07-01T09:00:00.000+0200")}},{{JiraTestKit.Issue("P-2", "2026-07-03T09:00:00.000+0200")}}]}"""
            : $$"""{"total":3,"issues":[{{JiraTestKit.Issue("P-3", "2026-07-02T09:00:00.000+0200")}}]}"""));

        var result = await server.Provider.QueryAsync(Panel(max: 3), null, default);

        // Items from both pages are merged and sorted newest first by updated: P-2 on 07-03, P-3
        // on 07-02, P-1 on 07-01.
        Assert.Equal(["P-2", "P-3", "P-1"], result.Items.Select(i => i.Id));
        Assert.Equal("https://jira.example.test/jira/browse/P-2", result.Items[0].Url);
        var pages = server.Server.Requests.Select(Body).ToList();
        Assert.Equal("project = P ORDER BY updated DESC", pages[0].GetProperty("jql").GetString());
        // Paging asks only for what is still needed: max 3 gives (0, 3); after two issues the next
        // request is (2, 1).
        Assert.Equal([(0, 3), (2, 1)], pages.Select(p => (p.GetProperty("startAt").GetInt32(), p.GetProperty("maxResults").GetInt32())));

        var cloud = new JiraTestKit("https://acme.atlassian.net/", JiraAuthMode.ApiToken);
        // A cloud site uses the token endpoint: the first request sends a null nextPageToken, the
        // second sends "t2", and isLast true ends paging.
        cloud.Server.On("POST /rest/api/2/search/jql", body => JiraFakeServer.Json(body.Contains("\"nextPageToken\":null")
            ? $$"""{"nextPageToken":"t2","isLast":false,"issues":[{{JiraTestKit.Issue("C-1", "2026-07-01T09:00:00.000+0000")}}]}"""
            : $$"""{"isLast":true,"issues":[{{JiraTestKit.Issue("C-2", "2026-07-02T09:00:00.000+0000")}}]}"""));

        var cloudResult = await cloud.Provider.QueryAsync(Panel(), null, default);

        Assert.Equal(["C-2", "C-1"], cloudResult.Items.Select(i => i.Id));
        var cloudPages = cloud.Server.Requests.Select(Body).ToList();
        // Each cloud page asks for 100 although the panel allows 200.
        Assert.Equal([(null, 100), ("t2", 100)], cloudPages.Select(p => (p.GetProperty("nextPageToken").GetString(), p.GetProperty("maxResults").GetInt32())));
    }

    [Fact]
    public async Task Detail_shows_rendered_description_comments_absolute_links_and_worked_time()
    {
        var kit = new JiraTestKit();
        // Injected into the issue's JSON: the fragment closes the fields object and adds
        // renderedFields. The second comment has no rendered body.
        const string extra = """
            ,"timetracking":{"timeSpent":"3h 20m"},"comment":{"total":2,"comments":[
              {"author":{"displayName":"Ann"},"body":"raw one"},{"author":{"displayName":"Bob"},"body":"raw <b>two</b>"}]}},
            "renderedFields":{"description":"<p><a href=\"/jira/browse/P-1\">P-1</a><img src=\"/jira/x.png\"></p>",
              "comment":{"comments":[{"body":"<p>rendered one</p>"}]}
            """;
        // Detail asks for renderedFields, so HTML comes from the server.
        kit.Server.On($"GET /jira/rest/api/2/issue/P-7?fields={Fields},description,comment,timetracking&expand=renderedFields",
            JiraTestKit.Issue("P-7", "2026-07-01T09:00:00.000+0200", fields: extra));
        var item = new WorkItem(JiraProvider.ProviderId, "q1", "P-7", "P-7", DateTimeOffset.UnixEpoch, null, null, true, []);

        var detail = await kit.Provider.GetDetailAsync(item, default);

        Assert.Contains(detail.Fields, f => f is { Label: "Worked", Value: "3h 20m" });
        // Relative links and image sources in rendered HTML are resolved against the Jira base
        // address.
        Assert.Contains("<a href=\"https://jira.example.test/jira/browse/P-1\">", detail.HtmlBody);
        Assert.Contains("src=\"https://jira.example.test/jira/x.png\"", detail.HtmlBody);
        Assert.Contains("(2)</h3>", detail.HtmlBody);
        Assert.Contains("<p>rendered one</p>", detail.HtmlBody);
        // Without a rendered version, the raw comment body is HTML-escaped, so its <b> shows as
        // text.
        Assert.Contains("<p>raw &lt;b&gt;two&lt;/b&gt;</p>", detail.HtmlBody);
        // The item passed in was already read, and the detail keeps that state.
        Assert.True(detail.Item.IsRead);
    }

    [Fact]
    public async Task Search_box_looks_up_a_key_or_searches_cleaned_text()
    {
        var kit = new JiraTestKit();
        kit.Server.On($"GET /jira/rest/api/2/issue/ABC-12?fields={Fields},description,comment,timetracking",
            JiraTestKit.Issue("ABC-12", "2026-07-01T09:00:00.000+0200"));
        kit.Server.On("POST /jira/rest/api/2/search", $$"""{"total":1,"issues":[{{JiraTestKit.Issue("P-5", "2026-07-01T09:00:00.000+0200")}}]}""");

        // " abc-12 " is trimmed and upper-cased into a key and fetched directly, not searched.
        var byKey = await kit.Provider.SearchAsync(" abc-12 ", 5, default);
        // No reply is registered for ABC-99, so the lookup finds nothing and yields an empty
        // result.
        var missing = await kit.Provider.SearchAsync("abc-99", 5, default);
        // A query that is not a key is searched as text; quote and asterisk become spaces and the
        // end is trimmed, so foo"bar* becomes "foo bar".
        var byText = await kit.Provider.SearchAsync("foo\"bar*", 5, default);

        Assert.Equal(("ABC-12", JiraProvider.SearchSourceId), (byKey.Single().Id, byKey.Single().SourceId));
        Assert.Empty(missing);
        Assert.Equal("P-5", byText.Single().Id);
        var search = Body(kit.Server.Requests[^1]);
        Assert.Equal("text ~ \"foo bar\" ORDER BY updated DESC", search.GetProperty("jql").GetString());
        Assert.Equal(5, search.GetProperty("maxResults").GetInt32());
    }

    [Fact]
    public async Task Worklog_sends_jira_start_format_and_whole_minutes()
    {
        var kit = new JiraTestKit();
        kit.Server.On("POST /jira/rest/api/2/issue/P-7/worklog", _ => JiraFakeServer.Json("""{"id":"1"}""", HttpStatusCode.Created));
        // An offset of -330 minutes, which Jira's format writes as "-0530" with milliseconds and
        // no colon.
        var started = new DateTimeOffset(2026, 7, 1, 9, 12, 0, TimeSpan.FromMinutes(-330));

        await kit.Provider.AddWorklogAsync("P-7", started, TimeSpan.FromSeconds(90), " fixed it ", default);
        // A whitespace-only comment is left out of the request entirely.
        await kit.Provider.AddWorklogAsync("P-7", started, TimeSpan.FromSeconds(20), " ", default);

        // 90 s is sent as 120 and 20 s as 60: whole minutes, never less than one.
        Assert.Equal("""{"started":"2026-07-01T09:12:00.000-0530","timeSpentSeconds":120,"comment":"fixed it"}""", kit.Server.Requests[0].Body);
        Assert.Equal("""{"started":"2026-07-01T09:12:00.000-0530","timeSpentSeconds":60}""", kit.Server.Requests[1].Body);
    }

    [Fact]
    public async Task Connection_test_uses_each_auth_header_then_filters_and_counts()
    {
        var kit = new JiraTestKit();
        kit.Server.On("GET /jira/rest/api/2/serverInfo", """{"serverTitle":"ACME Jira","version":"9.4.0"}""")
            .On("GET /jira/rest/api/2/myself", """{"name":"ann","displayName":"Ann A"}""")
            .On("GET /jira/rest/api/2/filter/favourite", """[{"id":"10042","name":"Mine","jql":"assignee = currentUser()"}]""")
            .On("POST /jira/rest/api/2/search", """{"total":42}""");
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("ann@x.test:pw"));

        // Token sends Bearer; Basic and ApiToken both send Basic with base64 "user:password";
        // Anonymous sends no header.
        foreach (var (mode, header) in new[] { (JiraAuthMode.Token, "Bearer pw"), (JiraAuthMode.Basic, basic), (JiraAuthMode.ApiToken, basic), (JiraAuthMode.Anonymous, null) })
        {
            kit.Server.Requests.Clear();
            var info = await kit.Provider.TestConnectionAsync(kit.Options with { AuthMode = mode, Username = "ann@x.test" }, "pw", default);

            Assert.Equal(("ACME Jira", "9.4.0", mode == JiraAuthMode.Anonymous ? null : "Ann A"), (info.ServerTitle, info.Version, info.UserDisplayName));
            Assert.All(kit.Server.Requests, r => Assert.Equal(header, r.Authorization));
            // Anonymous skips the current-user call, so it makes one request and has no display
            // name.
            Assert.Equal(mode == JiraAuthMode.Anonymous ? 1 : 2, kit.Server.Requests.Count);
        }

        var cloud = new JiraTestKit("https://acme.atlassian.net/", JiraAuthMode.ApiToken);
        // Token auth on a cloud site is refused before any request is sent.
        await Assert.ThrowsAsync<JiraAuthenticationException>(() => cloud.Provider.TestConnectionAsync(cloud.Options with { AuthMode = JiraAuthMode.Token }, "pw", default));
        Assert.Empty(cloud.Server.Requests);

        kit.Server.Requests.Clear();
        var filter = Assert.Single(await kit.Provider.GetFavouriteFiltersAsync(default));
        Assert.Equal(("10042", "Mine", "assignee = currentUser()"), (filter.Id, filter.Name, filter.Jql));
        Assert.Equal(42, await kit.Provider.CountAsync("project = P", default));
        // A count is a search with maxResults 0, which returns only the total.
        Assert.Equal(0, Body(kit.Server.Requests[^1]).GetProperty("maxResults").GetInt32());
        // Calls outside a connection test use the kit's saved settings, here a Bearer token.
        Assert.All(kit.Server.Requests, r => Assert.Equal("Bearer s3cret", r.Authorization));

        var cloudCount = new JiraTestKit("https://acme.atlassian.net/", JiraAuthMode.ApiToken);
        // A cloud count uses the approximate-count endpoint instead of a search.
        cloudCount.Server.On("POST /rest/api/2/search/approximate-count", """{"count":7}""");
        Assert.Equal(7, await cloudCount.Provider.CountAsync("project = P", default));
    }

    [Fact]
    public async Task After_a_401_calls_pause_until_the_settings_are_saved_again()
    {
        var kit = new JiraTestKit();
        kit.Server.On("POST /jira/rest/api/2/search", _ => new HttpResponseMessage(HttpStatusCode.Unauthorized));

        await Assert.ThrowsAsync<JiraAuthenticationException>(() => kit.Provider.QueryAsync(Panel(), null, default));
        // After the 401 the provider is paused: health reports Error with "Paused", and search
        // returns empty rather than failing.
        var paused = await kit.Provider.CheckHealthAsync(Panel(), default);
        Assert.Empty(await kit.Provider.SearchAsync("some text", 5, default));

        Assert.Equal(HealthStatus.Error, paused.Status);
        Assert.Contains("Paused", paused.Message);
        // Only the first, rejected query reached the server; health and search did not.
        Assert.Single(kit.Server.Requests);

        kit.Server.On("GET /jira/rest/api/2/myself", """{"name":"ann"}""");
        // Saving settings again ends the pause, and the next health check calls /myself.
        kit.Provider.Configure(kit.Options);
        Assert.Equal(HealthStatus.Ok, (await kit.Provider.CheckHealthAsync(Panel(), default)).Status);
    }

    [Fact]
    public async Task Read_marks_hold_until_the_issue_changes_and_mark_all_covers_the_panel()
    {
        var kit = new JiraTestKit();
        var updated = "2026-07-01T09:00:00.000+0200";
        // The handler reads updated on each request, so changing it below changes P-1's reply.
        kit.Server.On("POST /jira/rest/api/2/search", _ => JiraFakeServer.Json(
            $$"""{"total":2,"issues":[{{JiraTestKit.Issue("P-1", updated)}},{{JiraTestKit.Issue("P-2", "2026-06-01T09:00:00.000+0200")}}]}"""));
        async Task<string> ReadFlags() => string.Concat((await kit.Provider.QueryAsync(Panel(), null, default)).Items.Select(i => i.IsRead ? "R" : "-"));

        var first = await kit.Provider.QueryAsync(Panel(), null, default);
        await kit.Provider.MarkAsReadAsync(first.Items[0], true, default);
        // P-1's read mark holds across a fresh query while its updated time stays the same.
        Assert.Equal("R-", await ReadFlags());

        updated = "2026-07-02T09:00:00.000+0200";
        // A new updated time makes P-1 unread again: a read mark counts only for the version it
        // was set on.
        Assert.Equal("--", await ReadFlags());

        // Marks every item of the panel read, so both issues show as read afterwards.
        await kit.Provider.MarkAllAsReadAsync(Panel(), default);
        Assert.Equal("RR", await ReadFlags());
    }

    [Fact]
    public async Task Error_responses_become_readable_failures_and_a_failing_query_is_reported_per_source()
    {
        var kit = new JiraTestKit();
        var reply = JiraFakeServer.Json("""{"errorMessages":["Field required."],"errors":{"summary":"Too long."}}""", HttpStatusCode.BadRequest);
        // Only requests whose body contains "bad" get the captured reply, which the lines below
        // replace.
        kit.Server.On("POST /jira/rest/api/2/search", body => body.Contains("bad")
            ? reply
            : JiraFakeServer.Json($$"""{"total":1,"issues":[{{JiraTestKit.Issue("P-1", "2026-07-01T09:00:00.000+0200")}}]}"""));

        var result = await kit.Provider.QueryAsync(Panel(200, new SourceRef("q1", "Good", "project = P"), new SourceRef("q2", "Bad", "bad")), null, default);

        Assert.Equal("P-1", Assert.Single(result.Items).Id);
        // One failing source becomes an error with Jira's errorMessages and errors values joined
        // by a space, while the good source's items remain.
        Assert.Equal(("q2", "Field required. Too long."), (Assert.Single(result.Errors).SourceId, result.Errors[0].Message));

        reply = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html/>", Encoding.UTF8, "text/html") };
        // A 200 reply with HTML is rejected as not JSON.
        Assert.Contains("did not return JSON", (await Assert.ThrowsAsync<JiraException>(() => kit.Provider.CountAsync("bad", default))).Message);

        reply = new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://sso.example.test/login") } };
        var redirect = await Assert.ThrowsAsync<JiraException>(() => kit.Provider.CountAsync("bad", default));
        Assert.Equal(302, redirect.StatusCode);
        // A redirect keeps its status code and names only the target host.
        Assert.Contains("redirected to sso.example.test", redirect.Message);

        reply = new HttpResponseMessage(HttpStatusCode.Forbidden) { Headers = { { "X-Authentication-Denied-Reason", "CAPTCHA_CHALLENGE; login-url=x" } } };
        // A 403 with Jira's X-Authentication-Denied-Reason header is treated as an authentication
        // failure, not a plain error.
        await Assert.ThrowsAsync<JiraAuthenticationException>(() => kit.Provider.CountAsync("bad", default));
    }
}
