/*
 * Checks how the GitHub provider turns search and workflow-run responses into panel rows, badges
 * and details. Each test builds a GitHubTestHost whose lambda picks a canned answer by request
 * path or by a fragment of the GraphQL body. The test then asserts on the rows, the HTML detail,
 * or the recorded requests and their bodies. Read marks live in an in-memory store inside one
 * host, so the read test sees state only within that host. The connection and health tests also
 * depend on the host's token dictionary and on Configure replacing the options while the provider
 * runs.
 */
using System.Net;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Providers.GitHub;
using static DevInbox.Tests.GitHub.GitHubTestHost;

namespace DevInbox.Tests.GitHub;

public sealed class GitHubProviderTests
{
    private static PanelSource Panel(int max, params SourceRef[] sources) => new("p1", "github", sources, max);

    /// <summary>
    /// Shortens the route checks on recorded requests.
    /// </summary>
    private static string Path(HttpRequestMessage r) => r.RequestUri!.AbsolutePath;

    [Fact]
    public async Task Searches_give_one_row_per_pull_request_with_a_badge_per_source_and_a_state_badge()
    {
        // Each source's search is recognised by a fragment of its query: review-requested,
        // assignee: or status:failure, and anything else is the custom search. The review search
        // also returns an Issue node, which must not become a row.
        var host = new GitHubTestHost((_, body) => Json(
            body.Contains("review-requested") ? Search(Pr("octo/app", 1, checks: "FAILURE"), """{"__typename":"Issue"}""")
            : body.Contains("assignee:") ? Search(Pr("octo/app", 1), Pr("octo/app", 2, "2026-11-01T00:00:00Z"))
            : body.Contains("status:failure") ? Search()
            : Search(Pr("octo/lib", 3, "2026-12-02T00:00:00Z"))));

        var result = await host.Provider.QueryAsync(Panel(50,
            new SourceRef("review", "Review", GitHubSources.ReviewRequested("org:octo")),
            new SourceRef("assigned", "Zugewiesen", GitHubSources.Assigned("")),
            new SourceRef("failing", "Mein PR", GitHubSources.MineFailingChecks("")),
            new SourceRef("custom", "Suche", GitHubSources.Custom("is:pr label:x"))), FilterDefinition.All, default);

        // Pull request #1 is found by both the review and the assigned searches but gives one row.
        // Rows are ordered by latest update, so #3, updated last, leads and #2, updated earliest,
        // trails.
        Assert.Equal(["octo/lib#3", "octo/app#1", "octo/app#2"], result.Items.Select(i => i.Id));
        // Index 1 is the merged #1 row. Its SourceId is the first panel source that found it, its
        // badges follow source order with one per source, and a final badge comes from the check
        // rollup.
        var first = result.Items[1];
        Assert.Equal("review", first.SourceId);
        // The FAILURE rollup set on the review copy of #1 gives the CI error badge even though the
        // assigned copy is green.
        Assert.Equal([("Review", BadgeKind.Info), ("Zugewiesen", BadgeKind.Info), ("CI ✗", BadgeKind.Error)], first.Badges.Select(b => (b.Text, b.Kind)));
        // The failing-checks search found nothing, and an empty result is not an error.
        Assert.Empty(result.Errors);
        var (request, sent) = host.Requests[0];
        Assert.Equal("https://api.github.com/graphql", request.RequestUri!.ToString());
        Assert.Equal("Bearer tok-1", request.Headers.Authorization!.ToString());
        // The source's qualifier is kept, and the provider appends a sort on update time.
        Assert.Contains("org:octo sort:updated-desc", sent);
    }

    [Fact]
    public async Task Ready_to_merge_keeps_approved_green_non_draft_pull_requests()
    {
        // Only #1 is approved, green and not a draft. #2 is a draft, #3 fails its checks and #4
        // still needs review, so the provider must drop all three although the search returned
        // them.
        var host = new GitHubTestHost((_, _) => Json(Search(
            Pr("octo/app", 1, review: "APPROVED"),
            Pr("octo/app", 2, review: "APPROVED", draft: true),
            Pr("octo/app", 3, review: "APPROVED", checks: "FAILURE"),
            Pr("octo/app", 4, review: "REVIEW_REQUIRED"))));

        var result = await host.Provider.QueryAsync(Panel(50, new SourceRef("ready", "Mein PR", GitHubSources.MineReadyToMerge(""))), FilterDefinition.All, default);

        var item = Assert.Single(result.Items);
        Assert.Equal("octo/app#1", item.Id);
        // The surviving row has one badge, of kind Success.
        Assert.Equal(BadgeKind.Success, Assert.Single(item.Badges).Kind);
    }

    [Fact]
    public async Task Failed_runs_keep_the_newest_run_per_workflow_and_branch_and_only_mine()
    {
        // /user answers the login used as the actor filter. Every other path gets five runs spread
        // over three workflows on main.
        var host = new GitHubTestHost((r, _) => Json(Path(r) == "/user" ? """{"login":"mona"}""" : $$"""
            {"total_count":5,"workflow_runs":[
            {{Run(1, 1, "main", "failure", "2026-12-01T10:00:00Z")}},{{Run(2, 1, "main", "success", "2026-12-01T11:00:00Z")}},
            {{Run(3, 2, "main", "success", "2026-12-01T10:00:00Z")}},{{Run(4, 2, "main", "failure", "2026-12-01T11:00:00Z")}},
            {{Run(5, 3, "main", "cancelled", "2026-12-01T11:00:00Z")}}]}
            """));

        // The repository is given with spaces and capitals, yet the request path and the item id
        // use the trimmed, lower-case form.
        var result = await host.Provider.QueryAsync(Panel(50, new SourceRef("runs:octo/app", "Octo/App", GitHubSources.Runs(" Octo/App ", "main", true))), FilterDefinition.All, default);

        // Workflow 1's newer run, 2, succeeded and workflow 2's newer run, 4, failed. Workflow 3
        // has only a cancelled run, so run 4 is the one row left.
        var item = Assert.Single(result.Items);
        Assert.Equal("octo/app/runs/4", item.Id);
        Assert.Equal(BadgeKind.Error, Assert.Single(item.Badges).Kind);
        // The run list is the second request, after /user. It asks for completed runs on the
        // branch, filtered to the login /user returned.
        var runs = host.Requests[1].Request.RequestUri!;
        Assert.Equal("/repos/octo/app/actions/runs", runs.AbsolutePath);
        Assert.Contains("status=completed", runs.Query);
        Assert.Contains("branch=main&actor=mona", runs.Query);
    }

    [Fact]
    public async Task Pull_request_detail_lists_failed_checks_first_reviews_pending_reviewers_and_the_body()
    {
        // Three checks: a passing check run with a details link, a failing check run without one,
        // and a legacy status context in ERROR state with a target link.
        const string contexts = """
            [{"name":"build","conclusion":"SUCCESS","status":"COMPLETED","detailsUrl":"https://ci/build"},
             {"name":"lint","conclusion":"FAILURE","status":"COMPLETED"},{"context":"ci/legacy","state":"ERROR","targetUrl":"https://ci/legacy"}]
            """;
        // Appended to the pull request node, so it starts with a comma. It adds an HTML body with
        // a remote image, diff stats, one latest review, and review requests for a user, named by
        // login, and a team, named by name.
        const string extra = """
            ,"bodyHTML":"<p>Body <img src=\"https://img.example/x.png\"></p>","additions":5,"deletions":2,"changedFiles":1,
            "latestOpinionatedReviews":{"nodes":[{"author":{"login":"alice"},"state":"APPROVED"}]},
            "reviewRequests":{"nodes":[{"requestedReviewer":{"login":"bob"}},{"requestedReviewer":{"name":"core-team"}}]}
            """;
        // The detail query's answer wraps the pull request node in data.repository.pullRequest.
        var host = new GitHubTestHost((_, _) => Json($$"""{"data":{"repository":{"pullRequest":{{Pr("octo/app", 7, checks: "FAILURE", contexts: contexts, extra: extra)}} } } }"""));
        // The row is already read and carries a Review badge; the detail must keep both.
        var row = new WorkItem("github", "review", "octo/app#7", "app#7", DateTimeOffset.UnixEpoch, null, null, true, [new("Review")]);

        var detail = await host.Provider.GetDetailAsync(row, default);

        var html = detail.HtmlBody!;
        // Failing checks come first in their given order, lint and then the errored legacy status,
        // and the passing build check comes last.
        Assert.True(html.IndexOf("lint", StringComparison.Ordinal) < html.IndexOf("ci/legacy", StringComparison.Ordinal));
        Assert.True(html.IndexOf("ci/legacy", StringComparison.Ordinal) < html.IndexOf("build", StringComparison.Ordinal));
        Assert.Contains("<a href=\"https://ci/build\">build</a>", html);
        Assert.Contains("<b>alice</b>", html);
        Assert.Contains("<b>bob</b>", html);
        Assert.Contains("<b>core-team</b>", html);
        // The pull request body ends the detail unchanged, and its remote image is what sets
        // HasRemoteContent.
        Assert.EndsWith("<p>Body <img src=\"https://img.example/x.png\"></p>", html);
        Assert.True(detail.HasRemoteContent);
        Assert.True(detail.Item.IsRead);
        Assert.Equal("Review", Assert.Single(detail.Item.Badges).Text);
        // The id octo/app#7 is split into owner, name and number for the GraphQL variables.
        Assert.Contains("\"owner\":\"octo\",\"name\":\"app\",\"number\":7", host.Requests[0].Body);
    }

    [Fact]
    public async Task Run_detail_shows_the_failed_job_and_its_failed_step_first()
    {
        // Paths ending in /jobs get two jobs: a passing docs job, and a failing unit job with one
        // passing and one failing step. Any other path gets run 42 itself.
        var host = new GitHubTestHost((r, _) => Json(Path(r).EndsWith("/jobs") ? """
            {"jobs":[{"name":"docs","conclusion":"success","steps":[{"number":1,"name":"Build docs","conclusion":"success"}]},
             {"name":"unit","html_url":"https://github.com/octo/app/actions/runs/42/job/9","conclusion":"failure",
              "steps":[{"number":1,"name":"Checkout","conclusion":"success"},{"number":3,"name":"Run tests","conclusion":"failure"}]}]}
            """ : Run(42, 1, "main", "failure", "2026-12-01T10:00:00Z")));
        var row = new WorkItem("github", "runs:octo/app", "octo/app/runs/42", "CI", DateTimeOffset.UnixEpoch, null, null, false, []);

        var detail = await host.Provider.GetDetailAsync(row, default);

        var html = detail.HtmlBody!;
        // The failing job is listed before the passing one and links to its own page. Only failed
        // steps appear, each after its number, so Checkout is left out. The run's head commit
        // message is shown as well.
        Assert.True(html.IndexOf("unit", StringComparison.Ordinal) < html.IndexOf("docs", StringComparison.Ordinal));
        Assert.Contains("<a href=\"https://github.com/octo/app/actions/runs/42/job/9\">unit</a>", html);
        Assert.Contains("3: <b>Run tests</b>", html);
        Assert.DoesNotContain("Checkout", html);
        Assert.Contains("Fix build", html);
        // The first request fetches the run by the id parsed from the row id.
        Assert.Equal("/repos/octo/app/actions/runs/42", Path(host.Requests[0].Request));
    }

    [Fact]
    public async Task Read_marks_hold_until_the_pull_request_changes_upstream()
    {
        // Captured by the handler lambda, so changing it changes what the next search returns.
        var updated = "2026-12-01T10:00:00Z";
        var host = new GitHubTestHost((_, _) => Json(Search(Pr("octo/app", 1, updated))));
        var panel = Panel(50, new SourceRef("review", "Review", GitHubSources.ReviewRequested("")));
        async Task<bool> IsRead() => Assert.Single((await host.Provider.QueryAsync(panel, FilterDefinition.All, default)).Items).IsRead;

        // Mark-all holds only while the pull request's update time stays the same. After the
        // answer reports a later update, the same row is unread again.
        Assert.False(await IsRead());
        await host.Provider.MarkAllAsReadAsync(panel, default);
        Assert.True(await IsRead());
        updated = "2026-12-01T10:05:00Z";
        Assert.False(await IsRead());
    }

    [Fact]
    public async Task Connection_test_reports_login_and_scopes_or_a_rejected_token_and_a_source_counts()
    {
        // The token bad gets a 401. /user answers a login and an X-OAuth-Scopes header, and every
        // other request gets a search with two pull requests.
        var host = new GitHubTestHost((r, _) => r.Headers.Authorization!.Parameter == "bad" ? Json("""{"message":"Bad credentials"}""", HttpStatusCode.Unauthorized)
            : Path(r) == "/user" ? new HttpResponseMessage { Content = new StringContent("""{"login":"mona"}"""), Headers = { { "X-OAuth-Scopes", "repo, read:org" } } }
            : Json(Search(Pr("octo/app", 1), Pr("octo/app", 2))));

        // TestConnectionAsync sends the typed token passed to it, not the stored one, as the first
        // request's header shows.
        var info = await host.Provider.TestConnectionAsync(host.Options, "typed", default);

        Assert.Equal(("mona", "repo, read:org"), (info.Login, info.Scopes));
        Assert.Equal("Bearer typed", host.Requests[0].Request.Headers.Authorization!.ToString());
        await Assert.ThrowsAsync<GitHubAuthenticationException>(() => host.Provider.TestConnectionAsync(host.Options, "bad", default));
        // The count follows the two pull requests the search returned.
        Assert.Equal(2, await host.Provider.CountAsync(GitHubSources.Assigned(""), default));
    }

    [Fact]
    public async Task Health_of_an_unconfigured_or_rejected_connection_is_an_error()
    {
        var host = new GitHubTestHost((_, _) => Json("{}", HttpStatusCode.Unauthorized));
        var panel = Panel(50);
        // Configuring with null leaves the provider unconfigured; the health check then reports an
        // error without sending any request.
        host.Provider.Configure(null!);

        Assert.Equal(HealthStatus.Error, (await host.Provider.CheckHealthAsync(panel, default)).Status);
        Assert.Empty(host.Requests);
        host.Provider.Configure(host.Options);
        // Once configured again, the check does ask GitHub, and the 401 answer is also an error.
        Assert.Equal(HealthStatus.Error, (await host.Provider.CheckHealthAsync(panel, default)).Status);
    }

    [Fact]
    public async Task Health_asks_again_after_a_first_check_so_a_revoked_token_is_an_error()
    {
        // The flag is read on every request, so setting it revokes the token from then on. The
        // second check must therefore send a fresh request rather than reuse the first Ok result.
        var revoked = false;
        var host = new GitHubTestHost((_, _) => revoked ? Json("""{"message":"Bad credentials"}""", HttpStatusCode.Unauthorized) : Json("""{"login":"mona"}"""));

        Assert.Equal(HealthStatus.Ok, (await host.Provider.CheckHealthAsync(Panel(50), default)).Status);
        revoked = true;
        Assert.Equal(HealthStatus.Error, (await host.Provider.CheckHealthAsync(Panel(50), default)).Status);
    }
}
