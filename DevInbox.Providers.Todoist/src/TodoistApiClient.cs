using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DevInbox.Providers.Todoist.Models;
using Microsoft.Extensions.Logging;

namespace DevInbox.Providers.Todoist;

/// <summary>
/// Wrapper around the Todoist REST API.
/// </summary>
public sealed class TodoistApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<TodoistApiClient> _logger;
    /// <summary>
    /// Sent as a Bearer token on every request; only its length is ever logged.
    /// </summary>
    private readonly string _apiToken;
    private const string ApiBaseUrl = "https://api.todoist.com/api/v1";
    /// <summary>
    /// Sent as the "limit" query value on each task page request; project requests send no limit.
    /// </summary>
    private const int PageSize = 200;
    /// <summary>
    /// Caps the requests made for one listing: the project recursion stops before page index 50,
    /// and the task loop stops after 50 iterations.
    /// </summary>
    private const int MaxPages = 50;
    /// <summary>
    /// Shared by all deserialization so JSON keys match model properties regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Null until GetFiltersAsync finds a string "lang" under "user". It is only ever assigned and
    /// never cleared, so a later sync without it keeps the old value.
    /// </summary>
    private string? _userLanguage;

    /// <summary>
    /// Throws ArgumentNullException for any null argument; an empty token is not rejected here.
    /// </summary>
    public TodoistApiClient(
        HttpClient httpClient,
        string apiToken,
        ILogger<TodoistApiClient> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _apiToken = apiToken ?? throw new ArgumentNullException(nameof(apiToken));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets all projects available to the authenticated user.
    /// </summary>
    public Task<IReadOnlyList<TodoistProject>> GetProjectsAsync(CancellationToken ct = default) => GetProjectPagesAsync(null, 0, ct);

    /// <summary>
    /// Reads the page at <paramref name="cursor"/> and, while the response carries a
    /// "next_cursor", the pages after it (at most MaxPages in all).
    /// </summary>
    private async Task<IReadOnlyList<TodoistProject>> GetProjectPagesAsync(string? cursor, int page, CancellationToken ct)
    {
        // Every failure path returns an empty list, so callers cannot tell a failed request from a
        // user with no projects. A cancelled token throws.
        try
        {
            // The first call passes a null cursor, so the URL has no query string. A later call
            // with cursor "abc" requests /projects?cursor=abc.
            var url = $"{ApiBaseUrl}/projects" + (cursor == null ? "" : $"?cursor={Uri.EscapeDataString(cursor)}");
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiToken);

            _logger.LogInformation("Fetching Todoist projects from {Url} with token {TokenLength} chars", url, _apiToken.Length);
            using var response = await _httpClient.SendAsync(request, ct);
            var content = await response.Content.ReadAsStringAsync(ct);

            // The body is read before the status check but is not used on failure. A non-success
            // status ends this page with an empty list.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to fetch projects: HTTP {StatusCode} {ReasonPhrase}", (int)response.StatusCode, response.ReasonPhrase);
                return Array.Empty<TodoistProject>();
            }

            // Try to parse directly as array
            try
            {
                // A JSON array body deserializes here and is returned whole, without following any
                // cursor. An object body throws JsonException and moves on to the wrapper handling
                // below.
                var directList = JsonSerializer.Deserialize<List<TodoistProject>>(content, JsonOptions);
                if (directList != null)
                {
                    _logger.LogInformation("Fetched {Count} projects from Todoist (array format)", directList.Count);
                    return directList;
                }
            }
            catch (JsonException ex)
            {
                _logger.LogDebug("Projects response is not an array: {Error}", ex.Message);
                
                // Log the actual JSON structure for debugging
                try
                {
                    // Invalid JSON makes this Parse throw as well; the catch below logs that, and
                    // the original exception is then rethrown.
                    using var jsonDoc = JsonDocument.Parse(content);
                    var root = jsonDoc.RootElement;
                    _logger.LogInformation("JSON root element type: {RootType}", root.ValueKind);
                    
                    if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        var propertyNames = string.Join(", ", root.EnumerateObject().Select(p => p.Name));
                        _logger.LogInformation("JSON object keys: {Keys}", propertyNames);
                        
                        // Try wrapped formats
                        if (root.TryGetProperty("results", out var resultsElement))
                        {
                            _logger.LogInformation("Found 'results' field, deserializing");
                            var projects = JsonSerializer.Deserialize<List<TodoistProject>>(resultsElement.GetRawText(), JsonOptions);
                            // After the "results" list is read, a non-empty string "next_cursor"
                            // leads to a recursive call for page + 1, whose list is appended after
                            // this one.
                            _logger.LogInformation("Fetched {Count} projects from Todoist (wrapped 'results' format)", projects?.Count ?? 0);
                            // A failed later page ends with the pages read so far.
                            if (root.TryGetProperty("next_cursor", out var next) && next.ValueKind == JsonValueKind.String
                                && !string.IsNullOrEmpty(next.GetString()) && page + 1 < MaxPages)
                                return [.. projects ?? [], .. await GetProjectPagesAsync(next.GetString(), page + 1, ct)];
                            // Reached when there is no usable cursor or when page + 1 reaches
                            // MaxPages. On page 49, 49 + 1 = 50 is not below 50, so at most 50
                            // project pages are read.
                            return projects ?? new List<TodoistProject>();
                        }
                        
                        // The "projects" wrapper is tried only when "results" is absent, and any
                        // cursor beside it is not followed.
                        if (root.TryGetProperty("projects", out var projectsElement))
                        {
                            _logger.LogInformation("Found 'projects' field, deserializing");
                            var projects = JsonSerializer.Deserialize<List<TodoistProject>>(projectsElement.GetRawText(), JsonOptions);
                            _logger.LogInformation("Fetched {Count} projects from Todoist (wrapped 'projects' format)", projects?.Count ?? 0);
                            return projects ?? new List<TodoistProject>();
                        }
                    }
                }
                catch (Exception wrapEx) when (!ct.IsCancellationRequested)
                {
                    // The filter lets a cancellation thrown by the recursive call escape instead
                    // of being logged here.
                    _logger.LogWarning(wrapEx, "Failed to deserialize wrapped formats");
                }
                
                // Rethrows the original JsonException when the root is not an object, has neither
                // wrapper key, or wrapper parsing failed. The outer catch then logs it and returns
                // an empty list.
                throw;
            }

            // Reached when the body deserializes to null, as a literal JSON null does.
            return Array.Empty<TodoistProject>();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogError(ex, "Exception fetching projects from Todoist");
            return Array.Empty<TodoistProject>();
        }
    }

    /// <summary>
    /// Gets all filters from the user's Sync API.
    /// Stores user language for use in filter requests.
    /// </summary>
    public async Task<IReadOnlyList<TodoistFilter>> GetFiltersAsync(CancellationToken ct = default)
    {
        try
        {
            // Use Sync API (POST /sync) to fetch user and filter data
            // A sync_token of "*" requests a full sync of the listed resource types
            var url = $"{ApiBaseUrl}/sync";
            // resource_types is a JSON array written as a string inside the form body, so one call
            // asks for both the filters and the user record.
            var content = new System.Net.Http.FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("sync_token", "*"),
                new KeyValuePair<string, string>("resource_types", "[\"filters\", \"user\"]"),
            });
            
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = content
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiToken);

            _logger.LogInformation("Fetching Todoist filters via Sync API from {Url}", url);
            using var response = await _httpClient.SendAsync(request, ct);
            var responseContent = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to fetch filters via Sync API: HTTP {StatusCode} {ReasonPhrase}", (int)response.StatusCode, response.ReasonPhrase);
                return Array.Empty<TodoistFilter>();
            }

            _logger.LogDebug("Sync API response received ({Length} chars)", responseContent.Length);

            // Parse Sync response and extract user language + filters
            using var jsonDoc = JsonDocument.Parse(responseContent);
            // Parse failures land in the outer catch and give an empty list. So does
            // TryGetProperty on a root that is not an object, which throws
            // InvalidOperationException.
            var root = jsonDoc.RootElement;

            // Extract user language for filter search
            if (root.TryGetProperty("user", out var userElement) && userElement.ValueKind == JsonValueKind.Object)
            {
                if (userElement.TryGetProperty("lang", out var langElement) && langElement.ValueKind == JsonValueKind.String)
                {
                    // Stored before the filters are read, so the language is kept even if the
                    // filter parsing below fails.
                    _userLanguage = langElement.GetString();
                }
            }

            // Extract filters from sync response
            if (root.TryGetProperty("filters", out var filtersElement))
            {
                try
                {
                    // Only a JsonException is handled here and yields an empty list. A "filters"
                    // value of JSON null deserializes to null and also gives an empty list.
                    var filterList = JsonSerializer.Deserialize<List<TodoistFilter>>(filtersElement.GetRawText(), JsonOptions);
                    _logger.LogInformation("✓ Fetched {Count} filters from Todoist Sync API", filterList?.Count ?? 0);
                    return filterList ?? new List<TodoistFilter>();
                }
                catch (JsonException ex)
                {
                    _logger.LogWarning(ex, "Failed to deserialize filters from Sync response: {Error}", ex.Message);
                    return Array.Empty<TodoistFilter>();
                }
            }

            _logger.LogDebug("Sync response has no 'filters' field. Available keys: {Keys}", 
                string.Join(", ", root.EnumerateObject().Select(p => p.Name)));
            return Array.Empty<TodoistFilter>();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogError(ex, "Exception fetching filters from Todoist Sync API: {Error}", ex.Message);
            return Array.Empty<TodoistFilter>();
        }
    }

    /// <summary>
    /// Gets tasks for specific projects.
    /// </summary>
    public async Task<IReadOnlyList<TodoistTask>> GetTasksAsync(
        IEnumerable<string> projectIds,
        CancellationToken ct = default)
    {
        // Projects are fetched one after another in the given order. An exception from any page
        // request propagates and discards the tasks gathered for earlier projects. An empty
        // sequence returns an empty list, and a repeated id fetches that project twice.
        var tasks = new List<TodoistTask>();

        foreach (var projectId in projectIds)
        {
            // The URL already carries a query string, which GetAllPagesAsync relies on when it
            // appends "&limit=".
            var url = $"{ApiBaseUrl}/tasks?project_id={Uri.EscapeDataString(projectId)}";
            var projectTasks = await GetAllPagesAsync(url, ct);
            _logger.LogInformation("Fetched {Count} tasks for project {ProjectId}", projectTasks.Count, projectId);
            tasks.AddRange(projectTasks);
        }

        return tasks;
    }

    /// <summary>
    /// Gets tasks matching a Todoist filter.
    /// </summary>
    public async Task<IReadOnlyList<TodoistTask>> GetTasksByFilterAsync(
        string filterQuery,
        string filterId,
        CancellationToken ct = default)
    {
        // filterId appears only in the log; the filter is chosen by the query text alone.
        var url = $"{ApiBaseUrl}/tasks/filter?query={Uri.EscapeDataString(filterQuery)}";
        // Unless an earlier GetFiltersAsync call found a language, no lang parameter is sent.
        if (!string.IsNullOrEmpty(_userLanguage))
        {
            url += $"&lang={Uri.EscapeDataString(_userLanguage)}";
        }
        var tasks = await GetAllPagesAsync(url, ct);
        _logger.LogInformation("Fetched {Count} tasks for filter {FilterId}", tasks.Count, filterId);
        return tasks;
    }

    /// <summary>
    /// Requires baseUrl to carry a query string already, since parameters are appended with
    /// "&amp;"; both callers build it with "?".
    /// </summary>
    private async Task<List<TodoistTask>> GetAllPagesAsync(string baseUrl, CancellationToken ct)
    {
        var tasks = new List<TodoistTask>();
        string? cursor = null;
        var page = 0;

        while (page < MaxPages)
        {
            // Each iteration rebuilds the URL from baseUrl, so cursors do not pile up. The second
            // request is baseUrl&limit=200&cursor=..., with the new cursor replacing nothing from
            // before.
            var url = $"{baseUrl}&limit={PageSize}";
            if (cursor != null)
                url += $"&cursor={Uri.EscapeDataString(cursor)}";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiToken);

            using var response = await _httpClient.SendAsync(request, ct);
            // Unlike the project and filter reads, a failure here throws with the status code, and
            // tasks from earlier pages are discarded.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Todoist task request failed: HTTP {StatusCode}",
                    (int)response.StatusCode);
                throw new HttpRequestException(
                    $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}",
                    null,
                    response.StatusCode);
            }

            var result = await response.Content.ReadAsStringAsync(ct);
            // Invalid JSON throws JsonException, which also propagates to the caller.
            using var doc = JsonDocument.Parse(result);
            var root = doc.RootElement;

            // A bare array is taken as the complete result and returned at once, with no cursor
            // handling.
            if (root.ValueKind == JsonValueKind.Array)
            {
                tasks.AddRange(JsonSerializer.Deserialize<List<TodoistTask>>(root, JsonOptions)
                               ?? new List<TodoistTask>());
                return tasks;
            }

            // An object without "results" adds nothing, but its cursor is still followed. A root
            // that is neither array nor object makes TryGetProperty throw
            // InvalidOperationException.
            if (root.TryGetProperty("results", out var resultsElement))
            {
                tasks.AddRange(JsonSerializer.Deserialize<List<TodoistTask>>(resultsElement, JsonOptions)
                               ?? new List<TodoistTask>());
            }

            // Any value that is not a string, such as a missing key or JSON null, counts as no
            // cursor and ends the loop.
            cursor = root.TryGetProperty("next_cursor", out var nextCursorElement)
                     && nextCursorElement.ValueKind == JsonValueKind.String
                ? nextCursorElement.GetString()
                : null;

            if (string.IsNullOrEmpty(cursor))
                break;

            // Counts only the requests that returned a cursor.
            page++;
        }

        // True only when all 50 requests returned a cursor, since page then reaches 50 and the
        // loop exits. A break on the 50th request leaves page at 49 and logs nothing.
        if (page >= MaxPages)
        {
            _logger.LogWarning(
                "Stopped reading Todoist tasks after {MaxPages} pages",
                MaxPages);
        }

        return tasks;
    }

    /// <summary>
    /// Marks a task as completed in Todoist.
    /// </summary>
    public async Task CloseTaskAsync(string taskId, CancellationToken ct)
    {
        // Posts with no body; the id is escaped into the path.
        var url = $"{ApiBaseUrl}/tasks/{Uri.EscapeDataString(taskId)}/close";
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiToken);

        using var response = await _httpClient.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning(
                "Closing Todoist task failed: HTTP {StatusCode}",
                (int)response.StatusCode);
            // Throws with the status code so callers can tell which failure occurred; there is no
            // retry.
            throw new HttpRequestException(
                $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}",
                null,
                response.StatusCode);
        }
    }

    /// <summary>
    /// Tests the connection to Todoist API.
    /// </summary>
    public async Task<string?> TestConnectionAsync(CancellationToken ct)
    {
        // Returns null when the project list request succeeds and a message otherwise. Only the
        // status code is inspected, the body is never read, and no exception escapes.
        try
        {
            var url = $"{ApiBaseUrl}/projects";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiToken);
            
            using var response = await _httpClient.SendAsync(request, ct);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                return "Invalid API token";
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                return "Access denied";
            }
            else if (!response.IsSuccessStatusCode)
            {
                // Uses the enum name, so a 404 yields "HTTP NotFound: " followed by the reason
                // phrase.
                return $"HTTP {response.StatusCode}: {response.ReasonPhrase}";
            }

            return null; // Success
        }
        catch (HttpRequestException ex)
        {
            return $"Connection error: {ex.Message}";
        }
        catch (Exception ex)
        {
            // This catch also takes cancellation exceptions, so a cancelled token returns an
            // "Error: ..." message instead of throwing.
            return $"Error: {ex.Message}";
        }
    }
}
