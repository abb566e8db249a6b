/*
 * Defines asynchronous fetching of feeds and pages.
 */
namespace DevInbox.Providers.Rss;

public interface IFeedFetcher
{
    Task<FetchResult> FetchAsync(Uri url, FeedValidators? validators, CancellationToken ct);
    /// <summary>
    /// Takes no validators and is typed to return only the content result.
    /// </summary>
    Task<FetchResult.Content> FetchPageAsync(Uri url, CancellationToken ct);
}
