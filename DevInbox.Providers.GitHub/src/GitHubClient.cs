/*
 * Wraps GitHub's REST and GraphQL APIs behind IGitHubClient, turning JSON responses into pull
 * request, workflow run, job and viewer records. Each public method builds a URL or a GraphQL
 * query and goes through SendAsync, which attaches the current token, applies the per-request
 * timeout and maps HTTP and parse failures to GitHubException or GitHubAuthenticationException.
 * GraphQL calls pass through GraphQlAsync, which splits the response into data and errors and
 * throws unless the errors are all NOT_FOUND or data came back. Search and run listing page
 * through results and collect warnings alongside their items.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DevInbox.Providers.GitHub;

/// <summary>
/// Search and run listing return GitHubResult wrappers. Single-item lookups and GetJobsAsync return
/// bare values.
/// </summary>
public interface IGitHubClient
{
    Task<GitHubConnectionInfo> GetViewerAsync(CancellationToken ct);
    Task<GitHubResult<IReadOnlyList<GitHubPullRequest>>> SearchPullRequestsAsync(string query, int max, CancellationToken ct);
    Task<GitHubPullRequest?> GetPullRequestAsync(string repository, int number, CancellationToken ct);
    Task<GitHubResult<IReadOnlyList<GitHubWorkflowRun>>> ListCompletedRunsAsync(string repository, string? branch, string? actor, DateTimeOffset since, CancellationToken ct);
    Task<GitHubWorkflowRun?> GetRunAsync(string repository, long runId, CancellationToken ct);
    Task<IReadOnlyList<GitHubJob>> GetJobsAsync(string repository, long runId, CancellationToken ct);
}

public interface IGitHubClientFactory
{
    /// <summary>
    /// The token is passed as a delegate, not a fixed string.
    /// </summary>
    IGitHubClient Create(GitHubOptions options, Func<string?> token);
}

/// <summary>
/// GitHub over REST (viewer, workflow runs, jobs) and GraphQL (pull request search and detail),
/// through the named HttpClient "DevInbox.GitHub". The token is asked for on every request, and
/// <see cref="GitHubOptions.Timeout"/> applies per request.
/// </summary>
public sealed class GitHubClient(IHttpClientFactory httpClientFactory, GitHubOptions options, Func<string?> token) : IGitHubClient
{
    /// <summary>
    /// Leaves the "... on PullRequest {" brace open, so each query that appends it can add its own
    /// PullRequest fields before closing the fragment and the outer selections.
    /// </summary>
    private const string PullRequestFields = """
        __typename
        ... on PullRequest {
          repository { nameWithOwner }
          number title url state isDraft reviewDecision mergeable headRefName baseRefName
          author { login }
          assignees(first: 20) { nodes { login } }
          labels(first: 20) { nodes { name } }
          createdAt updatedAt
        """;

    /// <summary>
    /// Searches with type ISSUE, which also matches issues, and aliases the last commit's status
    /// rollup as "checks" so it deserializes next to the shared fields.
    /// </summary>
    private const string SearchQuery = "query($q: String!, $first: Int!, $after: String) { search(query: $q, type: ISSUE, first: $first, after: $after) { pageInfo { hasNextPage endCursor } nodes { "
        + PullRequestFields + " checks: commits(last: 1) { nodes { commit { statusCheckRollup { state } } } } } } } }";

    /// <summary>
    /// The detail query adds the body, diff counts, latest reviews, requested reviewers (users,
    /// bots or teams) and up to 100 check contexts of the last commit to the shared fields.
    /// </summary>
    private const string PullRequestQuery = "query($owner: String!, $name: String!, $number: Int!) { repository(owner: $owner, name: $name) { pullRequest(number: $number) { "
        + PullRequestFields + """
          bodyHTML additions deletions changedFiles
          latestOpinionatedReviews(first: 50) { nodes { author { login } state } }
          reviewRequests(first: 50) { nodes { requestedReviewer { ... on User { login } ... on Bot { login } ... on Team { name } } } }
          checks: commits(last: 1) { nodes { commit { statusCheckRollup { state contexts(first: 100) { nodes {
            ... on CheckRun { name detailsUrl conclusion status }
            ... on StatusContext { context targetUrl state } } } } } } } } } } }
        """;

    /// <summary>GraphQL names are camelCase.</summary>
    private static readonly JsonSerializerOptions GraphQlJson = new(JsonSerializerDefaults.Web);

    /// <summary>REST names are snake_case.</summary>
    private static readonly JsonSerializerOptions RestJson = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>With the filters used, GitHub lists at most 1000 runs.</summary>
    private const int MaxRunPages = 10;

    public async Task<GitHubConnectionInfo> GetViewerAsync(CancellationToken ct)
    {
        // SendAsync returns null only when notFoundIsNull is true, so with false the value is
        // always present; the scopes come from the X-OAuth-Scopes header.
        var (json, scopes) = (await SendAsync(HttpMethod.Get, new Uri(options.ApiBase, "user"), null, false, ct).ConfigureAwait(false))!.Value;
        return new GitHubConnectionInfo(json.GetProperty("login").GetString()!, scopes);
    }

    public async Task<GitHubResult<IReadOnlyList<GitHubPullRequest>>> SearchPullRequestsAsync(string query, int max, CancellationToken ct)
    {
        var pullRequests = new List<GitHubPullRequest>();
        var warnings = new List<string>();
        string? after = null;
        // With max of 0 or less the loop never runs and an empty list is returned.
        while (pullRequests.Count < max)
        {
            // Each page asks only for what is still missing, capped at 100: with max 250 the pages
            // ask for 100, 100 and then 50.
            var (data, errors) = await GraphQlAsync(SearchQuery, new { q = query, first = Math.Min(100, max - pullRequests.Count), after }, ct).ConfigureAwait(false);
            warnings.AddRange(errors.Select(e => e.Message));
            var search = data.GetProperty("search");
            // Issues match the query too; only pull request nodes are kept.
            pullRequests.AddRange(search.GetProperty("nodes").EnumerateArray()
                .Where(n => n.ValueKind == JsonValueKind.Object && n.TryGetProperty("__typename", out var type) && type.GetString() == "PullRequest")
                .Select(n => n.Deserialize<GitHubPullRequest>(GraphQlJson)!));
            var page = search.GetProperty("pageInfo");
            // Paging also stops as soon as GitHub reports no further page, even below max.
            if (!page.GetProperty("hasNextPage").GetBoolean()) break;
            after = page.GetProperty("endCursor").GetString();
        }

        // Take(max) keeps the result within max, and Distinct collapses the same error repeated on
        // several pages into one warning.
        return new GitHubResult<IReadOnlyList<GitHubPullRequest>>(pullRequests.Take(max).ToList(), warnings.Distinct().ToList());
    }

    public async Task<GitHubPullRequest?> GetPullRequestAsync(string repository, int number, CancellationToken ct)
    {
        // A repository written as "a/b" gives owner "a" and name "b"; everything after the first
        // slash is the name.
        var slash = repository.IndexOf('/', StringComparison.Ordinal);
        var (data, errors) = await GraphQlAsync(PullRequestQuery, new { owner = repository[..slash], name = repository[(slash + 1)..], number }, ct).ConfigureAwait(false);
        // A missing repository or pull request comes back as null data with a NOT_FOUND error.
        if (data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("repository", out var repo) || repo.ValueKind != JsonValueKind.Object
            || !repo.TryGetProperty("pullRequest", out var pr) || pr.ValueKind != JsonValueKind.Object)
        {
            // Here data may be an object whose repository or pullRequest is null; with no errors
            // or only NOT_FOUND errors that means "not found", and any other error is raised with
            // the first message.
            return errors.Count == 0 || errors.TrueForAll(e => e.Type == "NOT_FOUND")
                ? null
                : throw new GitHubException("GitHub: " + errors[0].Message);
        }

        return pr.Deserialize<GitHubPullRequest>(GraphQlJson);
    }

    public async Task<GitHubResult<IReadOnlyList<GitHubWorkflowRun>>> ListCompletedRunsAsync(string repository, string? branch, string? actor, DateTimeOffset since, CancellationToken ct)
    {
        // The created filter is the UTC start time in "yyyy-MM-ddTHH:mm:ssZ" form prefixed by
        // ">=", escaped so ">=" becomes "%3E%3D"; branch and actor are added only when given.
        var filter = "status=completed&created="
                     + Uri.EscapeDataString(">=" + since.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                     + (string.IsNullOrEmpty(branch) ? string.Empty : "&branch=" + Uri.EscapeDataString(branch))
                     + (string.IsNullOrEmpty(actor) ? string.Empty : "&actor=" + Uri.EscapeDataString(actor));
        var runs = new List<GitHubWorkflowRun>();
        var total = 0;
        for (var page = 1; page <= MaxRunPages; page++)
        {
            var (json, _) = (await SendAsync(HttpMethod.Get, Rest($"repos/{repository}/actions/runs?{filter}&per_page=100&page={page}"), null, false, ct).ConfigureAwait(false))!.Value;
            // total_count is read on every page, so the last page's value is the one compared
            // against.
            total = json.GetProperty("total_count").GetInt32();
            var listed = json.GetProperty("workflow_runs").Deserialize<List<GitHubWorkflowRun>>(RestJson)!;
            runs.AddRange(listed);
            // Stops on a short page or once everything counted has been read; otherwise it stops
            // after MaxRunPages pages of 100, so with 2500 runs it reads 1000 and the warning
            // below reports "1000 of 2500".
            if (listed.Count < 100 || runs.Count >= total) break;
        }

        // Runs past the cut-off are not read, so an old failure may be missing.
        IReadOnlyList<string> warnings = runs.Count < total
            ? [string.Create(CultureInfo.InvariantCulture, $"Only the newest {runs.Count} of {total} workflow runs of {repository} were read.")]
            : [];
        return new GitHubResult<IReadOnlyList<GitHubWorkflowRun>>(runs, warnings);
    }

    public async Task<GitHubWorkflowRun?> GetRunAsync(string repository, long runId, CancellationToken ct)
    {
        // notFoundIsNull is true here, so a missing run gives null instead of an exception.
        var response = await SendAsync(HttpMethod.Get, Rest($"repos/{repository}/actions/runs/{runId}"), null, true, ct).ConfigureAwait(false);
        return response?.Json.Deserialize<GitHubWorkflowRun>(RestJson);
    }

    public async Task<IReadOnlyList<GitHubJob>> GetJobsAsync(string repository, long runId, CancellationToken ct)
    {
        // One page of at most 100 jobs is requested, and a 404 throws because notFoundIsNull is
        // false.
        var (json, _) = (await SendAsync(HttpMethod.Get, Rest($"repos/{repository}/actions/runs/{runId}/jobs?per_page=100"), null, false, ct).ConfigureAwait(false))!.Value;
        return json.GetProperty("jobs").Deserialize<List<GitHubJob>>(RestJson)!;
    }

    private Uri Rest(string relative) => new(options.ApiBase, relative);

    /// <summary>A GraphQL call: its <c>data</c> (Undefined or Null when absent) and its <c>errors</c>.</summary>
    private async Task<(JsonElement Data, List<GraphQlError> Errors)> GraphQlAsync(string query, object variables, CancellationToken ct)
    {
        // The body is serialized as {"query": ..., "variables": ...}; the anonymous variables
        // object supplies the $-prefixed names used in the query.
        var (json, _) = (await SendAsync(HttpMethod.Post, options.GraphQlUrl, new { query, variables }, false, ct).ConfigureAwait(false))!.Value;
        var errors = json.TryGetProperty("errors", out var e) && e.ValueKind == JsonValueKind.Array
            ? e.Deserialize<List<GraphQlError>>(GraphQlJson)!
            : [];
        // When "data" is absent, data keeps its default value, whose ValueKind is Undefined, and
        // the check below treats it like a null.
        json.TryGetProperty("data", out var data);
        // Errors with no data at all are a failed call, except a lookup that found nothing.
        if (data.ValueKind != JsonValueKind.Object && errors.Count > 0 && !errors.TrueForAll(x => x.Type == "NOT_FOUND"))
        {
            throw new GitHubException("GitHub: " + errors[0].Message);
        }

        return (data, errors);
    }

    /// <summary>
    /// Sends one request with the current token. A missing token or a 401 throws
    /// <see cref="GitHubAuthenticationException"/>; a 404 gives null where <paramref name="notFoundIsNull"/>;
    /// any other failure throws <see cref="GitHubException"/>.
    /// </summary>
    private async Task<(JsonElement Json, string? Scopes)?> SendAsync(HttpMethod method, Uri uri, object? body, bool notFoundIsNull, CancellationToken ct)
    {
        // The delegate is called on every request, so a token that changes between calls takes
        // effect on the next request.
        var bearer = token();
        if (string.IsNullOrEmpty(bearer))
        {
            throw new GitHubAuthenticationException($"No GitHub token is stored for {options.Host}.");
        }

        // Disposing the linked source at the end of the method releases its timer and its link to
        // the caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout applies per request and still honours the caller's token.
        cts.CancelAfter(options.Timeout);

        using var request = new HttpRequestMessage(method, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        request.Headers.Add("X-GitHub-Api-Version", "2022-11-28");
        if (body != null)
        {
            request.Content = JsonContent.Create(body);
        }

        // The named client "DevInbox.GitHub" carries whatever handlers and settings are registered
        // for that name.
        var client = httpClientFactory.CreateClient("DevInbox.GitHub");
        try
        {
            using var response = await client.SendAsync(request, cts.Token).ConfigureAwait(false);
            // The body is read before the status checks so the failure message below can include
            // GitHub's own error text.
            var text = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new GitHubAuthenticationException($"GitHub ({options.Host}) rejected the token (HTTP 401).");
            }

            // Only 404 is softened, and only when asked for; a 404 with notFoundIsNull false falls
            // through to the generic failure below.
            if (response.StatusCode == HttpStatusCode.NotFound && notFoundIsNull)
            {
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                // For a 422 whose body has {"message":"Validation Failed"} the message becomes
                // "GitHub: HTTP 422: Validation Failed." and the status is kept on the exception.
                throw new GitHubException(string.Create(CultureInfo.InvariantCulture, $"GitHub: HTTP {status}{ErrorMessage(text)}."), status);
            }

            // Multiple scope header values are joined with ", "; without the header, scopes stay
            // null.
            var scopes = response.Headers.TryGetValues("X-OAuth-Scopes", out var values) ? string.Join(", ", values) : null;
            using var document = JsonDocument.Parse(text);
            // Clone copies the root out of the document, which is disposed when the method
            // returns; without it the returned element could not be read.
            return (document.RootElement.Clone(), scopes);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Cancellation that did not come from the caller's token is reported as a timeout,
            // while caller-requested cancellation propagates unchanged.
            throw new GitHubException(string.Create(CultureInfo.InvariantCulture, $"GitHub: timeout after {options.Timeout.TotalSeconds:0} s."), null, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new GitHubException("GitHub: " + ex.Message, null, ex);
        }
        catch (JsonException ex)
        {
            throw new GitHubException("GitHub: unreadable response.", null, ex);
        }
    }

    /// <summary>The <c>message</c> of a GitHub error body as ": message", or empty.</summary>
    private static string ErrorMessage(string text)
    {
        // Any body that is not valid JSON, or is not an object with a string "message", yields an
        // empty suffix so the status-only message still reads cleanly.
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("message", out var message)
                   && message.ValueKind == JsonValueKind.String
                ? ": " + message.GetString()
                : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>One entry of a GraphQL <c>errors</c> array.</summary>
    private sealed record GraphQlError(string? Type, string Message);
}
