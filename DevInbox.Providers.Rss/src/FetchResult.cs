namespace DevInbox.Providers.Rss;

/// <summary>The outcome of one feed or page request.</summary>
public abstract record FetchResult
{
    /// <summary>The server answered 304: the cached feed is still current.</summary>
    public sealed record NotModified : FetchResult;

    /// <summary>The body with the validators to send next time and its media type.</summary>
    public sealed record Content(byte[] Data, FeedValidators Validators, string? MediaType) : FetchResult
    {
        /// <summary>The address that answered, after redirects.</summary>
        public Uri? FinalUrl { get; init; }
    }
}
