namespace DevInbox.Providers.Calendar;

/// <summary>The outcome of one calendar request.</summary>
public abstract record CalendarFetchResult
{
    /// <summary>The server answered 304 to the validators sent: the cached text is still current.</summary>
    public sealed record NotModified : CalendarFetchResult;

    /// <summary>The decoded calendar text with the validators to send next time.</summary>
    public sealed record Content(string Text, string? ETag, string? LastModified) : CalendarFetchResult;
}
