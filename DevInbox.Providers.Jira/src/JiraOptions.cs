using System;

namespace DevInbox.Providers.Jira;

/// <summary>
/// Configuration for a Jira connection.
/// <see cref="IsCloud"/> tells whether the base URL points at Atlassian Cloud.
/// </summary>
public sealed record JiraOptions
{
    public const string HttpClientName = "DevInbox.Jira";

    /// <summary>Jira base URL, e.g. <c>https://jira.example.com/</c>.</summary>
    public Uri BaseUrl { get; init; } = new("https://jira.example.com/");

    /// <summary>How the caller authenticates.</summary>
    public JiraAuthMode AuthMode { get; init; } = JiraAuthMode.Basic;

    /// <summary>Login name or an email address.</summary>
    public string Username { get; init; } = string.Empty;

    /// <summary>True when <see cref="BaseUrl"/> is on Atlassian Cloud.</summary>
    public bool IsCloud => IsCloudUrl(BaseUrl);

    public static bool IsCloudUrl(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        // The leading dot means a bare "atlassian.net" host is not counted as cloud.
        return url.Host.EndsWith(".atlassian.net", StringComparison.OrdinalIgnoreCase)
            || url.Host.EndsWith(".jira.com", StringComparison.OrdinalIgnoreCase);
    }

    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Credential store key for a given Jira base URL. Keyed on the URL because
    /// one user can have access to several Jira instances (prod, sandbox, …),
    /// so a single global Jira credential is the wrong shape.
    /// </summary>
    public static string CredentialKeyFor(Uri baseUrl)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        return "jira:" + baseUrl.GetLeftPart(UriPartial.Path).TrimEnd('/').ToLowerInvariant();
    }

    /// <summary>
    /// Normalizes whatever the user typed into a clean base URL.
    ///
    /// Users paste full UI URLs by mistake — <c>…/jira/secure/Dashboard.jspa</c>,
    /// <c>…/login.jsp</c>. We strip those suffixes and make sure there is a
    /// trailing slash so <see cref="System.Uri"/> relative resolution
    /// (<c>rest/api/2/myself</c>) keeps the context path.
    /// </summary>
    public static bool TryNormalizeBaseUrl(string? text, out Uri baseUrl)
    {
        baseUrl = null!;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var trimmed = text.Trim();
        if (!trimmed.Contains("://", StringComparison.Ordinal)) trimmed = "https://" + trimmed;

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed)) return false;
        if (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp) return false;

        var path = parsed.AbsolutePath.TrimEnd('/');
        // Each suffix is removed at most once, in this order.
        foreach (var suffix in new[] { "/secure/Dashboard.jspa", "/login.jsp" })
            if (path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                path = path[..^suffix.Length];

        baseUrl = new Uri(parsed.GetLeftPart(UriPartial.Authority) + path + "/");
        return true;
    }
}
