namespace DevInbox.Providers.GitHub;

/// <summary>
/// How to reach one GitHub host (github.com or an Enterprise Server). The token itself lives in the
/// credential store under <see cref="CredentialKeyFor"/> — never in this record. A record, so an
/// unchanged connection compares equal and keeps its client.
/// </summary>
public sealed record GitHubOptions
{
    /// <summary>Bare lower-case host, e.g. <c>github.com</c> or <c>github.example.com</c>.</summary>
    public required string Host { get; init; }

    /// <summary>Applies per request; the HttpClient's own timeout is off.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How far back failed workflow runs are listed.</summary>
    public TimeSpan RunLookback { get; init; } = TimeSpan.FromDays(14);

    /// <summary>REST root: <c>https://api.github.com/</c>, or <c>https://{host}/api/v3/</c> on Enterprise.</summary>
    public Uri ApiBase => IsGitHubCom ? new("https://api.github.com/") : new($"https://{Host}/api/v3/");

    /// <summary>GraphQL endpoint: <c>https://api.github.com/graphql</c>, or <c>https://{host}/api/graphql</c>.</summary>
    public Uri GraphQlUrl => IsGitHubCom ? new("https://api.github.com/graphql") : new($"https://{Host}/api/graphql");

    private bool IsGitHubCom => string.Equals(Host, "github.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A typed or pasted host (<c>GitHub.com</c>, <c>https://github.example.com/org</c>) as a bare
    /// lower-case host; null when it is blank or no host.
    /// </summary>
    public static string? NormalizeHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return null;

        var raw = host.Trim();
        if (!raw.Contains("://", StringComparison.Ordinal)) raw = "https://" + raw;
        return Uri.TryCreate(raw, UriKind.Absolute, out var uri)
               && uri.Scheme is "https" or "http"
               && !string.IsNullOrEmpty(uri.Host)
            ? uri.Authority.ToLowerInvariant()
            : null;
    }

    /// <summary>The credential key for a host — one token per host.</summary>
    public static string CredentialKeyFor(string host)
    {
        ArgumentNullException.ThrowIfNull(host);
        return "github:" + host.Trim().ToLowerInvariant();
    }
}
