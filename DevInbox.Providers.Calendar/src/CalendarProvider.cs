using System.Collections.Concurrent;
using System.Globalization;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using Microsoft.Extensions.Logging;

namespace DevInbox.Providers.Calendar;

/// <summary>
/// Upcoming appointments from iCalendar feeds, with no credentials and no service
/// accounts: every panel's calendar is a published link the user already has in their
/// private store. One feed per panel source; a broken feed marks only itself and can
/// never blank another source or process-wide health.
/// </summary>
public sealed class CalendarProvider : ISourceProvider, ICalendarTester
{
    /// <summary>Persisted in panel definitions as the source's ProviderId.</summary>
    public const string ProviderId = "calendar";

    /// <summary>How far ahead a feed's appointments are surfaced.</summary>
    public static readonly TimeSpan DefaultLookAhead = TimeSpan.FromDays(14);

    private readonly ICalendarFetcher _fetcher;
    private readonly ICredentialStore _credentials;
    private readonly TimeProvider _clock;
    private readonly ILogger<CalendarProvider> _log;

    /// <summary>
    /// The last good download per calendar, keyed by source id, kept with its
    /// validators so an unchanged feed is answered from here.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedCalendar> _cache = new(StringComparer.Ordinal);

    /// <summary>Detail lookups resolve an id from the last query, across all feeds.</summary>
    private readonly ConcurrentDictionary<string, CalendarAppointment> _appointments = new(StringComparer.Ordinal);

    public CalendarProvider(
        ICalendarFetcher fetcher,
        ICredentialStore credentials,
        TimeProvider time,
        ILogger<CalendarProvider> logger)
    {
        _fetcher = fetcher;
        _credentials = credentials;
        _clock = time;
        _log = logger;
    }

    public string Id => ProviderId;

    public string DisplayName => UiText.Pick(german: "Kalender", english: "Calendar");

    public ProviderKind Kind => ProviderKind.Calendar;

    public FilterSchema FilterSchema => FilterSchema.Calendar;

    public async Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition? filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        // One clock reading is shared by all feeds so they all cut the same window.
        var now = _clock.GetUtcNow();
        var lookAhead = source.LookAhead ?? DefaultLookAhead;
        // A single feed needs no per-item label.
        var showSourceBadge = source.Sources.Count > 1;

        // Independent feeds: one server's outage costs only that source.
        var loads = await Task.WhenAll(
            source.Sources.Select(s => LoadAsync(s, now, lookAhead, ct))).ConfigureAwait(false);

        var items = new List<WorkItem>();
        var errors = new List<SourceError>();
        foreach (var (feed, appointments, error) in loads)
        {
            if (error is not null)
            {
                errors.Add(new SourceError(feed.Id, feed.Name, error));
                continue;
            }

            foreach (var appointment in appointments)
            {
                // The same id seen again overwrites the earlier entry, so details show the latest
                // query's copy.
                _appointments[appointment.Id] = appointment;
                items.Add(ToWorkItem(appointment, feed, showSourceBadge));
            }
        }

        // Soonest first.
        var ordered = new List<WorkItem>();
        // The cap applies after all feeds are merged, not per feed. With two feeds of 10
        // appointments each and MaxItems 5, only the 5 soonest overall are kept.
        ordered.AddRange(items.OrderBy(i => i.Timestamp).Take(source.MaxItems));
        return new QueryResult(ordered, errors);
    }

    private async Task<(SourceRef Source, IReadOnlyList<CalendarAppointment> Appointments, string? Error)> LoadAsync(
        SourceRef source, DateTimeOffset now, TimeSpan lookAhead, CancellationToken ct)
    {
        // The URL is the credential, and it is stored in the existing password slot.
        if (!CalendarOptions.TryNormalizeUrl(_credentials.GetPassword(source.Address), out var url))
        {
            return (source, Array.Empty<CalendarAppointment>(),
                "No calendar URL stored. Edit the panel and add the calendar again.");
        }

        try
        {
            var ics = await DownloadAsync(source.Id, url, ct).ConfigureAwait(false);
            var calendar = IcsParser.Parse(ics, source.Id, now, lookAhead, _clock.LocalTimeZone);
            return (source, calendar.Appointments, null);
        }
        catch (Exception ex) when (ex is CalendarFetchException or CalendarFormatException)
        {
            // Only the host is logged, because the full URL is the credential.
            _log.LogWarning("Calendar {CalendarId} ({Host}) failed: {Error}", source.Id, url.Host, ex.Message);
            return (source, Array.Empty<CalendarAppointment>(), ex.Message);
        }
    }

    private async Task<string> DownloadAsync(string calendarId, Uri url, CancellationToken ct)
    {
        // Cached validators are reused only for the same URL. If the stored link changed, the old
        // ETag could match a different feed, so the entry is ignored and the next full download
        // replaces it.
        var cached = _cache.TryGetValue(calendarId, out var known) && known.Url == url ? known : null;

        switch (await _fetcher.FetchAsync(url, cached?.ETag, cached?.LastModified, ct).ConfigureAwait(false))
        {
            // NotModified is served from cache only when validators came from a cache entry for
            // this URL.
            case CalendarFetchResult.NotModified when cached is not null:
                return cached.Text;

            case CalendarFetchResult.NotModified:
                // Nothing cached for that validator — fetch unconditionally.
                break;

            case CalendarFetchResult.Content fresh:
                _cache[calendarId] = new CachedCalendar(url, fresh.Text, fresh.ETag, fresh.LastModified);
                return fresh.Text;
        }

        // The retry sends no validators. A second NotModified, or any other non-content result, is
        // reported as a fetch failure for this source only.
        var retried = await _fetcher.FetchAsync(url, null, null, ct).ConfigureAwait(false);
        if (retried is not CalendarFetchResult.Content content)
        {
            throw new CalendarFetchException("The server returned no content.");
        }

        _cache[calendarId] = new CachedCalendar(url, content.Text, content.ETag, content.LastModified);
        return content.Text;
    }

    public Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!_appointments.TryGetValue(item.Id, out var appointment))
        {
            // An id no query on this instance has produced yields an empty detail rather than an
            // exception.
            return Task.FromResult(new ItemDetail(item, Array.Empty<DetailField>(), null, string.Empty));
        }

        var fields = new List<DetailField>
        {
            DetailField.ForDate("Start", appointment.Start, appointment.IsAllDay),
            DetailField.ForDate("End", appointment.IsAllDay && appointment.End > appointment.Start
                ? appointment.End.AddDays(-1) : appointment.End, appointment.IsAllDay),
        };

        if (appointment.Location is not null)
        {
            fields.Add(new DetailField("Location", appointment.Location));
        }

        if (appointment.Organizer is not null)
        {
            fields.Add(new DetailField("Organizer", appointment.Organizer));
        }

        if (appointment.AttendeeCount > 0)
        {
            fields.Add(new DetailField("Attendees", appointment.AttendeeCount.ToString(CultureInfo.CurrentCulture)));
        }

        if (item.SourceName is not null)
        {
            fields.Add(new DetailField("Calendar", item.SourceName));
        }

        return Task.FromResult(new ItemDetail(item, fields, null, appointment.Description ?? string.Empty));
    }

    public Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct)
    {
        // Feeds fail per source and are reported through the panel's errors; there is
        // no process-wide credential or outage state to surface here.
        return Task.FromResult(ProviderHealth.Ok);
    }

    public async Task<CalendarTestResult> TestAsync(Uri url, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(url);
        // Parse before committing: "valid but empty" must not be confused with
        // "this server gave back something that is not a calendar at all".
        try
        {
            var fetched = await _fetcher.FetchAsync(url, null, null, ct).ConfigureAwait(false);
            if (fetched is not CalendarFetchResult.Content content)
            {
                throw new CalendarFetchException("The server returned no content.");
            }
            // Tests always use the default window and never write the feed cache or the detail
            // lookup, so a saved panel's count can differ.
            var calendar = IcsParser.Parse(content.Text, "test", _clock.GetUtcNow(), DefaultLookAhead, _clock.LocalTimeZone);
            return new CalendarTestResult(calendar.Name, calendar.Appointments.Count);
        }
        catch (Exception ex) when (ex is CalendarFetchException or CalendarFormatException)
        {
            _log.LogInformation("Calendar test for {Host} failed: {Error}", url.Host, ex.Message);
            // Rethrown so the caller can show the message next to the link being tested.
            throw;
        }
    }

    private static WorkItem ToWorkItem(CalendarAppointment a, SourceRef source, bool showSourceBadge) =>
        new(ProviderId, source.Id, a.Id, a.Summary,
            a.Start, a.Organizer, a.Url?.ToString(),
            IsRead: true,
            Badges: showSourceBadge ? new[] { new Badge(source.Name, BadgeKind.Neutral) } : Array.Empty<Badge>())
        {
            // "Changed" here means the event itself was — start moved, location or
            // time edited. Per series: a daily standup is not news again every morning.
            SeenKey = a.SeriesKey,
            Updated = a.LastModified,
            End = a.End,
            IsAllDay = a.IsAllDay,
            SourceName = source.Name,
            Preview = a.Location,
            // Matched against the values actually shown: the venue is the main reason
            // people search a calendar, and hidden notes are usually meeting links.
            SearchText = string.Join(' ', new[] { a.Location, a.Organizer }
                .Where(s => s is not null)),
        };

    private sealed record CachedCalendar(Uri Url, string Text, string? ETag, string? LastModified);
}

/// <summary>One occurrence of an appointment.</summary>
public sealed record CalendarAppointment(
    string Id,
    string SeriesKey,
    string? Summary,
    DateTimeOffset Start,
    DateTimeOffset End,
    bool IsAllDay,
    string? Location,
    string? Description,
    string? Organizer,
    Uri? Url,
    bool IsRecurring,
    DateTimeOffset? LastModified,
    int AttendeeCount);
