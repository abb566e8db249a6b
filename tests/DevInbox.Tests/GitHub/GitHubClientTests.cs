/*
 * Covers how the GitHub client fails, authenticates and pages, all through GitHubTestHost, whose
 * handler answers each request from a lambda given the request and its body. Failures are checked
 * in two forms: per source, where a failed source becomes an entry in the result's error list
 * beside the other sources' rows, and as exceptions when a call has no other rows to fall back on.
 * The token test relies on the host reading credentials from its own dictionary, which the test
 * changes between calls. The paging tests count the recorded requests to show where the client
 * stops.
 */
using System.Net;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Providers.GitHub;
using static DevInbox.Tests.GitHub.GitHubTestHost;

namespace DevInbox.Tests.GitHub;

public sealed class GitHubClientTests
{
    /// <summary>
    /// Panel p1 for provider github; max caps how many rows the query may return across all its
    /// sources.
    /// </summary>
    private static PanelSource Panel(int max, params SourceRef[] sources) => new("p1", "github", sources, max);

    [Fact]
    public async Task A_failing_source_becomes_a_source_error_beside_the_others_and_a_lone_one_throws_with_its_status()
    {
        // Any request whose body mentions review-requested fails with a 500. The rest get one pull
        // request plus a GraphQL errors array, so one search both succeeds and reports an error.
        // TrimEnd strips only the final brace, because a space comes before the next one, so
        // errors lands as a second top-level property beside data.
        var host = new GitHubTestHost((_, body) => body.Contains("review-requested")
            ? Json("""{"message":"Server Error"}""", HttpStatusCode.InternalServerError)
            : Json(Search(Pr("octo/app", 1)).TrimEnd('}') + ""","errors":[{"type":"FORBIDDEN","message":"SAML enforced"}]}"""));
        var review = new SourceRef("review", "Review", GitHubSources.ReviewRequested(""));

        var result = await host.Provider.QueryAsync(Panel(50, review, new SourceRef("assigned", "Zugewiesen", GitHubSources.Assigned(""))), FilterDefinition.All, default);

        Assert.Equal("octo/app#1", Assert.Single(result.Items).Id);
        // Errors keep source order. The failed HTTP call's message carries the status and the
        // server's message, and the GraphQL error message passes through unchanged.
        Assert.Equal([("review", "GitHub: HTTP 500: Server Error."), ("assigned", "SAML enforced")], result.Errors.Select(e => (e.SourceId, e.Message)));
        // With the failing source alone there are no other rows to keep, so the query throws, and
        // the HTTP status is kept on the exception.
        var error = await Assert.ThrowsAsync<GitHubException>(() => host.Provider.QueryAsync(Panel(50, review), FilterDefinition.All, default));
        Assert.Equal(500, error.StatusCode);
    }

    [Fact]
    public async Task The_token_is_read_per_request_and_a_missing_one_fails_before_any_request_on_an_enterprise_host()
    {
        // GraphQL requests get an empty search, and every other path gets an empty run list.
        var host = new GitHubTestHost((r, _) => Json(r.RequestUri!.AbsolutePath.EndsWith("/graphql") ? Search() : """{"total_count":0,"workflow_runs":[]}"""), "ghe.example.com");
        var key = GitHubOptions.CredentialKeyFor("ghe.example.com");

        // The first count uses the tok-1 token the host stored at construction. The second runs
        // after the stored password changed, so the provider must read it again rather than reuse
        // the first token.
        await host.Provider.CountAsync(GitHubSources.Custom("is:pr"), default);
        host.SetPassword(key, "mona", "tok-2");
        await host.Provider.CountAsync(GitHubSources.Runs("octo/app", "", false), default);
        host.Delete(key);
        // With the key gone, the call fails with an authentication error and, as the final
        // assertion shows, sends no third request.
        await Assert.ThrowsAsync<GitHubAuthenticationException>(() => host.Provider.CountAsync(GitHubSources.Custom("is:pr"), default));

        // Both requests went to the enterprise host's api paths, each with the token stored at the
        // moment it was made.
        Assert.Equal(
            [("https://ghe.example.com/api/graphql", "tok-1"), ("https://ghe.example.com/api/v3/repos/octo/app/actions/runs", "tok-2")],
            host.Requests.Select(r => (r.Request.RequestUri!.GetLeftPart(UriPartial.Path), r.Request.Headers.Authorization!.Parameter)));
    }

    [Fact]
    public async Task A_request_that_outlasts_the_timeout_fails_as_a_GitHub_error()
    {
        // The handler never answers, so only the 200 ms limit from the options can end the call.
        var host = new GitHubTestHost((_, _) => null, timeout: TimeSpan.FromMilliseconds(200));

        // The cancellation caused by the timeout must surface as GitHubException, not as
        // TaskCanceledException.
        var error = await Assert.ThrowsAsync<GitHubException>(() => host.Provider.CountAsync(GitHubSources.Custom("is:pr"), default));

        Assert.Contains("timeout", error.Message);
    }

    [Fact]
    public async Task A_pull_request_or_run_that_is_gone_is_reported_as_404()
    {
        // GraphQL reports a missing repository as HTTP 200 with a NOT_FOUND error, while REST
        // gives a real 404; both must come out as status 404.
        var host = new GitHubTestHost((r, _) => r.RequestUri!.AbsolutePath.EndsWith("/graphql")
            ? Json("""{"data":{"repository":null},"errors":[{"type":"NOT_FOUND","message":"Could not resolve to a Repository"}]}""")
            : Json("""{"message":"Not Found"}""", HttpStatusCode.NotFound));
        // A minimal row. Only its id matters: owner/repo#number for a pull request, or
        // owner/repo/runs/id for a workflow run.
        WorkItem Row(string id) => new("github", "s", id, "t", DateTimeOffset.UnixEpoch, null, null, false, []);

        Assert.Equal(404, (await Assert.ThrowsAsync<GitHubException>(() => host.Provider.GetDetailAsync(Row("octo/gone#1"), default))).StatusCode);
        Assert.Equal(404, (await Assert.ThrowsAsync<GitHubException>(() => host.Provider.GetDetailAsync(Row("octo/app/runs/9"), default))).StatusCode);
    }

    [Fact]
    public async Task Search_pages_on_until_the_panel_maximum()
    {
        var nodes = Enumerable.Range(1, 100).Select(n => Pr("octo/app", n)).ToArray();
        // The first page, sent with a null cursor, returns 100 nodes and says more follow under
        // cursor c1. Later pages return 60 nodes with 1000 put in front of each number, so their
        // ids do not clash with page one; number 1 becomes 10001.
        var host = new GitHubTestHost((_, body) => Json(body.Contains("\"after\":null")
            ? Search(nodes).Replace("\"hasNextPage\":false,\"endCursor\":null", "\"hasNextPage\":true,\"endCursor\":\"c1\"")
            : Search(nodes[..60].Select(n => n.Replace("\"number\":", "\"number\":1000")).ToArray())));

        var result = await host.Provider.QueryAsync(Panel(150, new SourceRef("custom", "Suche", GitHubSources.Custom("is:pr"))), FilterDefinition.All, default);

        Assert.Equal(150, result.Items.Count);
        // With max 150, the client takes 100 from page one and asks for only the remaining 50 on
        // page two, passing cursor c1.
        Assert.Contains("\"first\":50,\"after\":\"c1\"", host.Requests[1].Body);
    }

    [Fact]
    public async Task A_run_list_cut_off_by_GitHub_adds_a_warning()
    {
        // Every page holds 100 failed runs, and the total reported is 1500.
        var page = string.Join(',', Enumerable.Range(1, 100).Select(n => Run(n, n, "main", "failure", "2026-12-01T10:00:00Z")));
        var host = new GitHubTestHost((_, _) => Json($$"""{"total_count":1500,"workflow_runs":[{{page}}]}"""));

        var result = await host.Provider.QueryAsync(Panel(50, new SourceRef("runs:octo/app", "octo/app", GitHubSources.Runs("octo/app", null, false))), FilterDefinition.All, default);

        // Ten pages of 100 reach 1000 runs and paging stops, though 1500 exist; the shortfall is
        // reported as the only error entry.
        Assert.Equal(10, host.Requests.Count);
        Assert.Contains("1000 of 1500", Assert.Single(result.Errors).Message);
    }
}
