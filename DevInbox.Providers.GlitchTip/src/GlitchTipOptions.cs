namespace DevInbox.Providers.GlitchTip;

/// <summary>
/// How to reach one GlitchTip instance. The bearer token itself lives in the credential store under
/// <see cref="CredentialKeyFor"/> — never in this record.
/// </summary>
public sealed record GlitchTipOptions
{
    /// <summary>Name of the HttpClient used by the GlitchTip adapter.</summary>
    public const string HttpClientName = "DevInbox.GlitchTip";

    /// <summary>Instance root, e.g. `https://glitchtip.example.com/`.</summary>
    public required Uri BaseUrl { get; init; }

    /// <summary>Organization slug — every non-health endpoint is `/api/0/organizations/{org}/…`.</summary>
    public required string Organization { get; init; }

    /// <summary>
    /// This applies per instance and defaults to 30 seconds when unset.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Absolute URI under `/api/0/` for a relative API path.</summary>
    public Uri ApiUrl(string relative) => new(BaseUrl, "api/0/" + relative);

    /// <summary>The issue's permalink in the GlitchTip UI — the mapping target for "Open in GlitchTip".</summary>
    public Uri IssueUrl(string issueId) =>
        new(BaseUrl, (Uri.EscapeDataString(Organization) + "/issues/" + Uri.EscapeDataString(issueId)));

    /// <summary>The credential key for this instance — scoped per instance.</summary>
    public static string CredentialKeyFor(Uri baseUrl)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        return "glitchtip:" + baseUrl.GetLeftPart(UriPartial.Path).TrimEnd('/').ToLowerInvariant();
    }

    /// <summary>
    /// Parses a pasted instance URL into the instance root and, when the URL came from
    /// GlitchTip's "copy API endpoint" affordance (`…/api/0/organizations/{org}/`), the organization slug.
    /// </summary>
    public static bool TryParseUrl(string? text, out Uri? baseUrl, out string? organization)
    {
        baseUrl = null;
        organization = null;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var raw = text.Trim();
        if (!raw.Contains("://", StringComparison.Ordinal)) raw = "https://" + raw;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrEmpty(uri.Host))
            return false;

        var path = uri.AbsolutePath;
        // The first `/api/`, matched case-insensitively, marks where the instance root ends.
        var api = path.IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
        if (api >= 0)
        {
            // …/api/0/organizations/{org}/… — an instance-API URL; keep the org when present.
            var segments = path[(api + 1)..].Split('/', StringSplitOptions.RemoveEmptyEntries);
            // `/gt/api/0/organizations/acme/issues/` yields org "acme" and root path `/gt`. "0"
            // and "organizations" are matched case-sensitively.
            if (segments is [_, "0", "organizations", { } org, ..])
                organization = Uri.UnescapeDataString(org);
            path = path[..api];
        }
        else
        {
            // A non-API path such as `/acme/issues/7` is discarded, leaving only the host as root.
            path = string.Empty; // no API path → instance root
        }

        // The trailing slash is required because `ApiUrl` resolves "api/0/…" relative to this URI.
        // Without it, the last path segment would be replaced.
        baseUrl = new Uri(uri.GetLeftPart(UriPartial.Authority) + path.TrimEnd('/') + "/");
        return true;
    }
}
