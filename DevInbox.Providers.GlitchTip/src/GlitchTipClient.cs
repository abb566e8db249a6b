using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DevInbox.Providers.GlitchTip;

/// <summary>
/// GlitchTip's Sentry-compatible REST API under `{BaseUrl}api/0/`. The bearer token is read from the
/// delegate on every request; <see cref="GlitchTipOptions.Timeout"/> bounds each request.
/// </summary>
public sealed partial class GlitchTipClient(HttpClient http, GlitchTipOptions options, Func<string?> token) : IGlitchTipClient
{
    /// <summary>Largest page the issue list is asked for.</summary>
    const int PageLimit = 100;

    /// <summary>
    /// Web defaults (camelCase, case-insensitive); numbers are also read from strings, as Sentry-style
    /// APIs send `count` as a string.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    string Org => Uri.EscapeDataString(options.Organization);

    public Task<IReadOnlyList<GlitchTipOrganization>> GetOrganizationsAsync(CancellationToken ct)
        => GetPagesAsync<GlitchTipOrganization>(options.ApiUrl("organizations/"), int.MaxValue, ct);

    public Task<IReadOnlyList<GlitchTipProject>> GetProjectsAsync(CancellationToken ct)
        => GetPagesAsync<GlitchTipProject>(options.ApiUrl($"organizations/{Org}/projects/"), int.MaxValue, ct);

    /// <summary>
    /// <paramref name="filter"/> is a query string from <see cref="GlitchTipSources.Issues"/>; pages are
    /// followed until <paramref name="max"/> issues are read.
    /// </summary>
    public Task<IReadOnlyList<GlitchTipIssue>> ListIssuesAsync(string filter, int max, CancellationToken ct)
        => GetPagesAsync<GlitchTipIssue>(
            options.ApiUrl($"organizations/{Org}/issues/?{(string.IsNullOrEmpty(filter) ? "" : filter + "&")}limit={Math.Clamp(max, 1, PageLimit)}"), max, ct);

    public async Task<GlitchTipIssue> GetIssueAsync(string issueId, CancellationToken ct)
        => (await GetAsync<GlitchTipIssue>(options.ApiUrl($"issues/{Uri.EscapeDataString(issueId)}/"), ct).ConfigureAwait(false)).Value;

    public async Task<GlitchTipEvent> GetLatestEventAsync(string issueId, CancellationToken ct)
        => (await GetAsync<GlitchTipEvent>(options.ApiUrl($"issues/{Uri.EscapeDataString(issueId)}/events/latest/"), ct).ConfigureAwait(false)).Value;

    /// <summary>Reads a list and the pages its `Link: <…>; rel="next"; results="true"` header points to, up to <paramref name="max"/> entries.</summary>
    async Task<IReadOnlyList<T>> GetPagesAsync<T>(Uri url, int max, CancellationToken ct)
    {
        var all = new List<T>();
        Uri? next = url;
        while (next is not null && all.Count < max)
        {
            var (page, link) = await GetAsync<List<T>>(next, ct).ConfigureAwait(false);
            all.AddRange(page);
            next = NextPage(link, next);
        }
        return all.Count > max ? all.Take(max).ToList() : all;
    }

    async Task<(T Value, string? Link)> GetAsync<T>(Uri url, CancellationToken ct)
    {
        var bearer = token();
        if (string.IsNullOrEmpty(bearer))
            throw new GlitchTipAuthenticationException("No GlitchTip API token is stored.");

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout applies per request and still honours the caller's token.
        cts.CancelAfter(options.Timeout);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        try
        {
            using var response = await http.SendAsync(request, cts.Token).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new GlitchTipAuthenticationException($"GlitchTip rejected the API token (HTTP {(int)response.StatusCode}).");
            if (!response.IsSuccessStatusCode)
                throw new GlitchTipException($"GlitchTip: HTTP {(int)response.StatusCode} {response.ReasonPhrase}", (int)response.StatusCode);

            var value = await response.Content.ReadFromJsonAsync<T>(Json, cts.Token).ConfigureAwait(false)
                        ?? throw new GlitchTipException("GlitchTip: empty response.", (int)response.StatusCode);
            return (value, response.Headers.TryGetValues("Link", out var link) ? string.Join(", ", link) : null);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new GlitchTipException($"GlitchTip: no answer within {options.Timeout.TotalSeconds:0} s.", null, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new GlitchTipException($"GlitchTip: connection failed ({ex.Message}).", null, ex);
        }
    }

    /// <summary>The `rel="next"` target of a Link header, unless it carries `results="false"` (no further page).</summary>
    static Uri? NextPage(string? link, Uri current)
    {
        foreach (Match m in LinkRegex().Matches(link ?? string.Empty))
        {
            var parameters = m.Groups["params"].Value;
            if (parameters.Contains("rel=\"next\"", StringComparison.Ordinal) && !parameters.Contains("results=\"false\"", StringComparison.Ordinal))
                return new Uri(current, m.Groups["url"].Value);
        }
        return null;
    }

    [GeneratedRegex("<(?<url>[^>]*)>(?<params>[^<]*)")]
    private static partial Regex LinkRegex();
}

/// <summary>Creates <see cref="GlitchTipClient"/>s over the named HttpClient <see cref="GlitchTipOptions.HttpClientName"/>.</summary>
public sealed class GlitchTipClientFactory(IHttpClientFactory httpClientFactory) : IGlitchTipClientFactory
{
    public IGlitchTipClient Create(GlitchTipOptions options, Func<string?> token)
        => new GlitchTipClient(httpClientFactory.CreateClient(GlitchTipOptions.HttpClientName), options, token);
}
