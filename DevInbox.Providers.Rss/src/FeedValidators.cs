namespace DevInbox.Providers.Rss;

/// <summary>
/// The conditional-request values of a feed's last response (ETag and Last-Modified), saved per
/// feed by <see cref="FeedCacheStore"/> and sent back on the next fetch.
/// </summary>
public sealed record FeedValidators(string? ETag, string? LastModified);
