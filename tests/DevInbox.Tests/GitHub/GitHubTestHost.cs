/*
 * Plays handler, client factory and credential store at once for a real GitHubProvider, so the
 * provider's own client code runs and only HTTP and secrets are faked. The constructor stores
 * token tok-1 under the host's credential key, builds the options and the provider, and configures
 * it. After that, every request is recorded with its body before the respond callback picks the
 * answer. The static helpers build JSON for GraphQL searches, pull request nodes and workflow
 * runs, which tests adjust by string replacement.
 */
using System.Net;
using System.Text;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Persistence;
using DevInbox.Providers.GitHub;
using Microsoft.Extensions.Logging.Abstractions;

namespace DevInbox.Tests.GitHub;

/// <summary>
/// A GitHubProvider joined as the shell joins it: GitHubClientFactory over the named HttpClient,
/// whose handler answers from <c>respond</c> (null: never answers, so only a timeout ends it).
/// </summary>
internal sealed class GitHubTestHost : HttpMessageHandler, IHttpClientFactory, ICredentialStore
{
    private readonly Func<HttpRequestMessage, string, HttpResponseMessage?> _respond;
    private readonly Dictionary<string, string> _secrets = [];

    public GitHubTestHost(Func<HttpRequestMessage, string, HttpResponseMessage?> respond, string host = "github.com", TimeSpan? timeout = null)
    {
        _respond = respond;
        // The timeout is ten seconds unless a test passes a shorter one.
        Options = new GitHubOptions { Host = host, Timeout = timeout ?? TimeSpan.FromSeconds(10) };
        // Stored under the key the options derive from the host, so an enterprise host gets its
        // own key; tests replace or remove it through the ICredentialStore members.
        _secrets[GitHubOptions.CredentialKeyFor(host)] = "tok-1";
        Provider = new GitHubProvider(new GitHubClientFactory(this), this, new GitHubReadStore(new InMemoryStateStore()), NullLogger<GitHubProvider>.Instance);
        Provider.Configure(Options);
    }

    public GitHubOptions Options { get; }
    public GitHubProvider Provider { get; }
    /// <summary>
    /// Requests in send order, each paired with its body as read before the callback ran; tests
    /// index into this list.
    /// </summary>
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// pageInfo always says there is no next page, and paging tests rewrite that text. The closing
    /// braces are spaced apart because, with two dollar signs, adjacent braces would be read as
    /// interpolation delimiters.
    /// </summary>
    public static string Search(params string[] nodes)
        => $$"""{"data":{"search":{"pageInfo":{"hasNextPage":false,"endCursor":null},"nodes":[{{string.Join(',', nodes)}}]} } }""";

    /// <summary>
    /// The defaults give an open, green, non-draft pull request with no review decision. extra is
    /// pasted just before the closing brace, so it must begin with a comma.
    /// </summary>
    public static string Pr(string repo, int number, string updated = "2026-12-01T10:00:00Z", string checks = "SUCCESS", string? review = null, bool draft = false, string contexts = "[]", string extra = "")
        => $$"""
           {"__typename":"PullRequest","repository":{"nameWithOwner":"{{repo}}"},"number":{{number}},"title":"T{{number}}",
            "url":"https://github.com/{{repo}}/pull/{{number}}","state":"OPEN","isDraft":{{(draft ? "true" : "false")}},
            "reviewDecision":{{(review == null ? "null" : $"\"{review}\"")}},"mergeable":"MERGEABLE","author":{"login":"mona"},
            "updatedAt":"{{updated}}","checks":{"nodes":[{"commit":{"statusCheckRollup":{"state":"{{checks}}","contexts":{"nodes":{{contexts}} } } } }]}{{extra}} }
           """;

    /// <summary>
    /// The run number equals the id, and the name is CI followed by the workflow id; branch,
    /// conclusion and creation time vary per call.
    /// </summary>
    public static string Run(long id, long workflow, string branch, string conclusion, string created)
        => $$"""
           {"id":{{id}},"name":"CI{{workflow}}","display_title":"Fix","head_branch":"{{branch}}","head_sha":"abcdef123456","run_number":{{id}},
            "run_attempt":1,"event":"push","status":"completed","conclusion":"{{conclusion}}","workflow_id":{{workflow}},
            "created_at":"{{created}}","updated_at":"{{created}}","html_url":"https://github.com/octo/app/actions/runs/{{id}}",
            "head_commit":{"message":"Fix build"},"actor":{"login":"mona"},"repository":{"full_name":"octo/app"} }
           """;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before the callback, so tests can route on GraphQL text and check it
        // later.
        var body = request.Content == null ? string.Empty : await request.Content.ReadAsStringAsync(ct);
        Requests.Add((request, body));
        // When the callback gives null, the delay ends only when the token is cancelled, and the
        // continuation turns that into TaskCanceledException, as a timed-out HttpClient call
        // would.
        return _respond(request, body) ?? await Task.Delay(Timeout.Infinite, ct).ContinueWith<HttpResponseMessage>(_ => throw new TaskCanceledException(), CancellationToken.None);
    }

    public HttpClient CreateClient(string name)
        => name == "DevInbox.GitHub" ? new HttpClient(this, false) { Timeout = Timeout.InfiniteTimeSpan } : throw new ArgumentException(name);

    /// <summary>
    /// Gives null for a key that was never set or has been deleted.
    /// </summary>
    public string? GetPassword(string key) => _secrets.GetValueOrDefault(key);

    public void SetPassword(string key, string userName, string password) => _secrets[key] = password;

    public void Delete(string key) => _secrets.Remove(key);
}
