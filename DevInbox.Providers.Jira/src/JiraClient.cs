/*
 * Calls the Jira REST API v2 over HTTP and maps its responses onto the model classes. Each public
 * method builds a path and sometimes a JSON body, then goes through GetAsync or PostAsync into
 * SendAsync. SendAsync adds authentication, applies the timeout, turns failed responses into
 * JiraException or JiraAuthenticationException, and deserializes the JSON. SearchAsync and
 * CountAsync branch on IsCloud: cloud sites use the cursor-based search/jql and approximate-count
 * endpoints, while other deployments use offset paging on rest/api/2/search with the offset
 * carried as a string page token.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DevInbox.Providers.Jira;

public sealed class JiraClient : IJiraClient {
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON keys fill the PascalCase model properties;
    /// ErrorMessage uses the same options.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// SearchAsync splits this into an array for the POST body, while GetIssueAsync puts it
    /// straight into the query string and adds description, comment and timetracking.
    /// </summary>
    internal const string SearchFields =
        "summary,status,priority,assignee,reporter,issuetype,updated,created,project,labels,duedate";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly JiraOptions _options;
    /// <summary>
    /// Called again on every request in AddAuthentication, so a changed stored secret is used
    /// without building a new client; a null or empty result throws JiraAuthenticationException.
    /// </summary>
    private readonly Func<string?> _secret;

    public JiraClient(IHttpClientFactory httpClientFactory, JiraOptions options, Func<string?> secret) {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _secret = secret;
    }

    /// <summary>
    /// A body of JSON null deserializes to null, which becomes a JiraException instead of a null
    /// user.
    /// </summary>
    public async Task<JiraUser> GetMyselfAsync(CancellationToken ct) =>
        await GetAsync<JiraUser>("rest/api/2/myself", ct).ConfigureAwait(false)
        ?? throw new JiraException("Empty response from Jira.");

    public async Task<JiraServerInfo> GetServerInfoAsync(CancellationToken ct) =>
        await GetAsync<JiraServerInfo>("rest/api/2/serverInfo", ct).ConfigureAwait(false)
        ?? throw new JiraException("Empty response from Jira.");

    /// <summary>
    /// A null result becomes an empty list, so callers never get null.
    /// </summary>
    public async Task<IReadOnlyList<JiraFilter>> GetFavouriteFiltersAsync(CancellationToken ct) =>
        await GetAsync<List<JiraFilter>>("rest/api/2/filter/favourite", ct).ConfigureAwait(false)
        ?? new List<JiraFilter>();

    /// <summary>
    /// A null pageToken requests the first page; the returned NextPageToken is null once there is
    /// nothing more to fetch.
    /// </summary>
    public async Task<JiraSearchPage> SearchAsync(string jql, string? pageToken, int maxResults, CancellationToken ct) {
        if (_options.IsCloud) {
            var cloud = await PostAsync<JiraEnhancedSearchResult>("rest/api/2/search/jql", new {
                jql,
                maxResults,
                fields = SearchFields.Split(','),
                nextPageToken = pageToken,
            }, ct).ConfigureAwait(false)
            ?? new JiraEnhancedSearchResult();
            // Paging stops on any of three signals (IsLast, an empty page, or a missing token), so
            // a token that comes with no issues cannot cause an endless loop.
            var next = cloud.IsLast || cloud.Issues.Count == 0 || string.IsNullOrEmpty(cloud.NextPageToken) ? null
                : cloud.NextPageToken;
            return new JiraSearchPage(cloud.Issues, next);
        } else {
            // Off cloud the token is just the next offset as an invariant-culture number; a
            // non-numeric token makes int.Parse throw FormatException.
            var startAt = pageToken is null ? 0 : int.Parse(pageToken, CultureInfo.InvariantCulture);
            var result = await PostAsync<JiraSearchResult>("rest/api/2/search", new {
                jql,
                startAt,
                maxResults,
                fields = SearchFields.Split(','),
            }, ct).ConfigureAwait(false)
            ?? new JiraSearchResult();
            // Example: startAt 50 with 50 issues and Total 120 gives the token "100"; the next
            // call returns 20 issues, and 120 is not below 120, so the token is null.
            var nextStartAt = startAt + result.Issues.Count;
            return new JiraSearchPage(result.Issues,
                result.Issues.Count > 0 && nextStartAt < result.Total
                    ? nextStartAt.ToString(CultureInfo.InvariantCulture)
                    : null);
        }
    }

    public async Task<int> CountAsync(string jql, CancellationToken ct) {
        if (_options.IsCloud) {
            // The cloud count is approximate; a null response counts as 0.
            var approximate = await PostAsync<JiraCount>("rest/api/2/search/approximate-count",
                new { jql }, ct).ConfigureAwait(false);
            return approximate?.Count ?? 0;
        } else {
            // maxResults 0 returns no issues, only Total.
            var result = await PostAsync<JiraSearchResult>("rest/api/2/search",
                new { jql, startAt = 0, maxResults = 0 }, ct).ConfigureAwait(false);
            return result?.Total ?? 0;
        }
    }

    public async Task AddWorklogAsync(string key, DateTimeOffset started, int seconds, string? comment,
        CancellationToken ct) {
        // Two anonymous shapes mean a blank comment leaves the comment property out of the JSON
        // entirely; a non-blank one is sent trimmed.
        object body = string.IsNullOrWhiteSpace(comment)
            ? new { started = FormatStarted(started), timeSpentSeconds = seconds }
            : new { started = FormatStarted(started), timeSpentSeconds = seconds, comment = comment.Trim() };
        // The key is escaped so its characters cannot change the URL path; the parsed JiraWorklog
        // is discarded, but failures still throw from SendAsync.
        await PostAsync<JiraWorklog>("rest/api/2/issue/" + Uri.EscapeDataString(key) + "/worklog", body, ct)
            .ConfigureAwait(false);
    }

    // Jira expects the "+0100" offset form rather than the ISO "+01:00".
    internal static string FormatStarted(DateTimeOffset started) {
        var offset = started.Offset;
        // The sign is taken before Duration() drops it. Example: 14:05:09.123 at offset -05:30
        // gives "T14:05:09.123-0530".
        var sign = offset < TimeSpan.Zero ? '-' : '+';
        offset = offset.Duration();
        return started.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture)
            + sign
            + offset.Hours.ToString("00", CultureInfo.InvariantCulture)
            + offset.Minutes.ToString("00", CultureInfo.InvariantCulture);
    }

    async Task<T?> PostAsync<T>(string path, object body, CancellationToken ct) {
        // Serialized with default options, so the anonymous members go out named exactly as
        // written (jql, startAt, nextPageToken), and a null token is written as null.
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return await SendAsync<T>(HttpMethod.Post, path, content, ct).ConfigureAwait(false);
    }

    public async Task<JiraIssue?> GetIssueAsync(string key, bool withRenderedContent, CancellationToken ct) {
        var path = $"rest/api/2/issue/{Uri.EscapeDataString(key)}?fields={SearchFields},description,comment,timetracking";
        if (withRenderedContent) {
            path += "&expand=renderedFields";
        }
        try {
            return await GetAsync<JiraIssue>(path, ct).ConfigureAwait(false);
        } catch (JiraException ex) when (ex.StatusCode is 404) {
            return null;
        }
    }

    Task<T?> GetAsync<T>(string path, CancellationToken ct) => SendAsync<T>(HttpMethod.Get, path, null, ct);

    async Task<T?> SendAsync<T>(HttpMethod method, string path, HttpContent? content,
        CancellationToken ct) {
        // Linked, so either the caller's token or the timeout below cancels the request.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_options.Timeout);
        using var request = new HttpRequestMessage(method, new Uri(_options.BaseUrl, path));
        request.Content = content;
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        AddAuthentication(request);

        var client = _httpClientFactory.CreateClient(JiraOptions.HttpClientName);
        HttpResponseMessage response;
        try {
            // ResponseHeadersRead returns once the headers arrive; the body is read later under
            // the same token, so the timeout also covers reading the body.
            response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
        } catch (OperationCanceledException ex) when (!ct.IsCancellationRequested) {
            throw new JiraException($"Timeout after {_options.Timeout.TotalSeconds:0} s.", innerException: ex);
        } catch (HttpRequestException ex) {
            throw new JiraException($"Connection failed: {ex.HttpRequestError}.", innerException: ex);
        }

        // The checks run in order: 401, then 403 with a CAPTCHA denial header, then redirects,
        // then other errors, then content type. A 403 without that header falls through to the
        // generic error.
        using (response) {
            if (response.StatusCode is HttpStatusCode.Unauthorized) {
                throw new JiraAuthenticationException(_options.IsCloud
                    ? "Login failed (HTTP 401): e-mail address or API token is wrong, or the token has expired."
                    : "Login failed (HTTP 401): token or password is wrong or expired.");
            }
            if (response.StatusCode is HttpStatusCode.Forbidden &&
                response.Headers.TryGetValues("X-Authentication-Denied-Reason", out var reasons) &&
                reasons.Any(static r => r.Contains("CAPTCHA", StringComparison.OrdinalIgnoreCase))) {
                throw new JiraAuthenticationException(
                    "Jira requires a CAPTCHA after failed logins: log in once in the browser, then save the connection again.");
            }
            var statusCode = (int)response.StatusCode;
            if (statusCode is >= 300 and < 400) {
                var location = response.Headers.Location;
                // Resolving against BaseUrl also handles a relative Location; only the host goes
                // into the message.
                var to = location is null ? "?" : new Uri(_options.BaseUrl, location).Host;
                throw new JiraException(
                    $"Jira redirected to {to} (login page or wrong base URL?). Check the URL; SSO-only logins need a Personal Access Token.",
                    (int)response.StatusCode);
            }
            // The body is read before the status check so ErrorMessage can pull Jira's error text
            // out of it.
            var raw = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) {
                throw new JiraException(ErrorMessage(response.StatusCode, raw), (int)response.StatusCode);
            }
            // A successful response that is not JSON, such as an HTML page, is rejected here
            // instead of failing later in deserialization.
            if (response.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase)
                != true) {
                throw new JiraException(
                    "Jira did not return JSON (login page or proxy?). Check the base URL and the authentication.");
            }
            try {
                // Returns null for a literal JSON null, which is why callers receive T?.
                return JsonSerializer.Deserialize<T>(raw, Json);
            } catch (JsonException ex) {
                throw new JiraException("Unexpected response from Jira.", innerException: ex);
            }
        }
    }

    void AddAuthentication(HttpRequestMessage request) {
        // Any other mode leaves the request without an Authorization header.
        switch (_options.AuthMode) {
            case JiraAuthMode.Token:
                // This check runs on every request and throws before anything is sent.
                if (_options.IsCloud) {
                    throw new JiraAuthenticationException(
                        "Jira Cloud does not accept personal access tokens. Choose \"API-Token (Jira Cloud)\" and enter your e-mail address and an API token.");
                }
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", NonEmptySecret(_secret()));
                break;
            case JiraAuthMode.ApiToken:
            case JiraAuthMode.Basic:
                // ApiToken and Basic both send "username:secret" as UTF-8 and then Base64 under
                // the Basic scheme.
                var credentials = Encoding.UTF8.GetBytes(_options.Username + ":" + NonEmptySecret(_secret()));
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentials));
                break;
        }
    }

    internal static string NonEmptySecret(string? value) {
        return string.IsNullOrEmpty(value)
            ? throw new JiraAuthenticationException("No token or password stored for this Jira connection.")
            : value;
    }

    /// <summary>
    /// Combines Jira's errorMessages list with the values of its errors map, drops blank entries
    /// and joins the rest with spaces. Example: {"errorMessages":["A"],"errors":{"jql":"B"}} gives
    /// "A B". An empty or non-JSON body, or one with no messages, gives something like "HTTP 500
    /// InternalServerError".
    /// </summary>
    internal static string ErrorMessage(HttpStatusCode status, string body) {
        try {
            var error = JsonSerializer.Deserialize<JiraError>(body, Json);
            var lines = (error?.ErrorMessages ?? [])
                .Concat(error?.Errors?.Values.AsEnumerable() ?? [])
                .Where(static m => !string.IsNullOrWhiteSpace(m))
                .ToList();
            if (lines.Count > 0) {
                return string.Join(" ", lines);
            }
        } catch (JsonException) {
            // Not JSON; fall back to the status code.
        }
        return $"HTTP {(int)status} {status}";
    }
}
