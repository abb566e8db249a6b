using System.Net;

namespace DevInbox.Providers.Rss;

/// <summary>
/// A feed or page request failed: HTTP status, timeout, connection or size cap. Carries the
/// status and the server's Retry-After, when there were any, for the backoff.
/// </summary>
public sealed class FeedFetchException(
    string message,
    HttpStatusCode? status = null,
    TimeSpan? retryAfter = null,
    Exception? exception = null) : Exception(message, exception)
{
    public HttpStatusCode? Status { get; } = status;

    public TimeSpan? RetryAfter { get; } = retryAfter;
}
