namespace DevInbox.Providers.GitHub;

/// <summary>
/// GitHub rejected the token, or none is stored.
/// Recoverable: the UI prompts to (re)connect rather than showing a generic failure.
/// </summary>
public sealed class GitHubAuthenticationException(string message) : Exception(message);

/// <summary>Any other GitHub API failure.</summary>
public sealed class GitHubException(string message, int? statusCode = null, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>Null when the failure did not come with an HTTP status.</summary>
    public int? StatusCode { get; } = statusCode;
}
