using System.Collections.Concurrent;
using System.Net.Http.Headers;

namespace DevInbox.Providers.Calendar;

/// <summary>Fetches a calendar feed, passing the validators of the previous response.</summary>
public interface ICalendarFetcher
{
    /// <summary>
    /// etag and lastModified come from the previous response; either may be null.
    /// </summary>
    Task<CalendarFetchResult> FetchAsync(Uri url, string? etag, string? lastModified, CancellationToken ct);
}
