/*
 * Tests the calendar provider against canned iCalendar feeds served by a fake HTTP handler, with a
 * fixed clock. Each panel source names a credential key, and the calendar URL is stored under that
 * key in a dictionary-backed credential store. The provider fetches each URL through
 * CalendarFetcher, expands events into running and upcoming rows sorted by start, and builds
 * details. It reuses a cached copy when the server answers 304. Errors must name the source but
 * never the URL.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Providers.Calendar;
using DevInbox.Tests.Rss;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace DevInbox.Tests.Calendar;

public class CalendarProviderTests
{
    /// <summary>
    /// These URLs count as secrets: the provider reads them only from the credential store, and the
    /// error test checks that a token segment of the path never appears in a message.
    /// </summary>
    private const string WorkUrl = "https://cal.example/private/secret-token/work.ics";
    private const string TeamUrl = "https://cal.example/private/secret-token/team.ics";

    /// <summary>
    /// The times are relative to the clock's 08:00 UTC. The running meeting started before then and
    /// is still open, so it is listed. The past event ended, and the cancelled one is dropped. The
    /// daily standup began on the first of the month with COUNT 20, so six occurrences remain from
    /// today on. The all-day holiday is listed, and the event weeks later falls outside the listed
    /// range. That gives eight work rows.
    /// </summary>
    private const string WorkIcs = """
        BEGIN:VCALENDAR
        VERSION:2.0
        PRODID:-//test//EN
        X-WR-CALNAME: Work
        BEGIN:VEVENT
        UID:running
        SUMMARY:Running meeting
        DTSTART:20261215T073000Z
        DTEND:20261215T090000Z
        END:VEVENT
        BEGIN:VEVENT
        UID:past
        SUMMARY:Past
        DTSTART:20261214T100000Z
        DTEND:20261214T110000Z
        END:VEVENT
        BEGIN:VEVENT
        UID:standup
        SUMMARY:Standup
        DTSTART:20261201T083000Z
        DURATION:PT15M
        RRULE:FREQ=DAILY;COUNT=20
        END:VEVENT
        BEGIN:VEVENT
        UID:cancelled
        SUMMARY:Cancelled
        STATUS:CANCELLED
        DTSTART:20261216T120000Z
        DTEND:20261216T130000Z
        END:VEVENT
        BEGIN:VEVENT
        UID:holiday
        SUMMARY:Holiday
        DTSTART;VALUE=DATE:20261224
        DTEND;VALUE=DATE:20261225
        END:VEVENT
        BEGIN:VEVENT
        UID:later
        SUMMARY:Too far ahead
        DTSTART:20270201T080000Z
        DTEND:20270201T090000Z
        END:VEVENT
        END:VCALENDAR
        """;

    /// <summary>
    /// This event has no UID. The non-ASCII location checks that the declared charset is used for
    /// decoding, the organizer has a CN, there are two attendees, and there is a description.
    /// </summary>
    private const string TeamIcs = """
        BEGIN:VCALENDAR
        VERSION:2.0
        PRODID:-//test//EN
        BEGIN:VEVENT
        SUMMARY:Review
        DTSTART:20261215T100000Z
        DTEND:20261215T110000Z
        LOCATION:Raum Süd
        ORGANIZER;CN=Ann:mailto:ann@example.org
        ATTENDEE:mailto:bob@example.org
        ATTENDEE:mailto:cy@example.org
        DESCRIPTION:Bring the numbers
        END:VEVENT
        END:VCALENDAR
        """;

    private readonly RssHttp _http = new();
    /// <summary>
    /// The fixed clock sits inside the running meeting and before the first standup of the day.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 12, 15, 8, 0, 0, TimeSpan.Zero));
    private readonly CalendarCredentials _credentials = new();
    private readonly CalendarProvider _provider;

    public CalendarProviderTests()
    {
        // The handler answers 304 only when If-None-Match carries the ETag it hands out, so a
        // repeat fetch works only if the provider stores and sends that tag.
        _http.Routes[WorkUrl] = request => request.Headers.IfNoneMatch.ToString() == "\"w1\""
            ? new HttpResponseMessage(HttpStatusCode.NotModified)
            : WithETag(new HttpResponseMessage { Content = new StringContent(WorkIcs, Encoding.UTF8, "text/calendar") });
        // Served in Latin-1, declared by its charset.
        _http.Routes[TeamUrl] = _ => new HttpResponseMessage { Content = new StringContent(TeamIcs, Encoding.Latin1, "text/calendar") };
        // The calendar URL is stored as the password under the key derived from the source id. The
        // user name is ignored by this store.
        _credentials.SetPassword(CalendarOptions.CredentialKeyFor("work"), "Work", WorkUrl);
        // The spaces around the stored URL check that the provider trims it before fetching.
        _credentials.SetPassword(CalendarOptions.CredentialKeyFor("team"), "Team", " " + TeamUrl + " ");
        _provider = new(new CalendarFetcher(_http, new CalendarOptions()), _credentials, _time, NullLogger<CalendarProvider>.Instance);
    }

    private static HttpResponseMessage WithETag(HttpResponseMessage response)
    {
        response.Headers.ETag = new EntityTagHeaderValue("\"w1\"");
        return response;
    }

    /// <summary>
    /// The display name is the upper-cased id, and it is what badges and the Calendar field show.
    /// An id with no stored URL, such as lost, produces the missing-URL error.
    /// </summary>
    private static PanelSource Panel(params string[] ids) =>
        new("cal-1", CalendarProvider.ProviderId, [.. ids.Select(id => new SourceRef(id, id.ToUpperInvariant(), CalendarOptions.CredentialKeyFor(id)))]);

    [Fact]
    public async Task Query_lists_running_and_upcoming_appointments_soonest_first_with_an_error_for_a_missing_url()
    {
        // The lost source fails alone, and both real calendars still load.
        var result = await _provider.QueryAsync(Panel("work", "team", "lost"), FilterDefinition.All, default);

        // Rows from both calendars are merged by start. Running meeting (07:30), then today's
        // standup (08:30), then Review (10:00), then the five later standups, then the all-day
        // holiday, which starts at midnight nine days ahead.
        Assert.Equal(
            ["Running meeting", "Standup", "Review", "Standup", "Standup", "Standup", "Standup", "Standup", "Holiday"],
            result.Items.Select(i => i.Title));
        // A recurrence's id combines source id, UID and occurrence start in UTC basic format, so
        // each day's standup stays distinct.
        Assert.Equal(["work:standup:20261215T083000Z", "work:standup:20261216T083000Z"],
            result.Items.Where(i => i.Title == "Standup").Take(2).Select(i => i.Id));
        var holiday = result.Items[^1];
        Assert.True(holiday.IsAllDay);
        Assert.Equal(new DateTimeOffset(2026, 12, 24, 0, 0, 0, TimeSpan.Zero), holiday.Timestamp);
        // In the merged list each row carries one badge naming its calendar, so Review shows TEAM.
        Assert.Equal("TEAM", Assert.Single(result.Items[2].Badges).Text);
        var error = Assert.Single(result.Errors);
        Assert.Equal(("lost", "No calendar URL stored. Edit the panel and add the calendar again."), (error.SourceId, error.Message));
    }

    [Fact]
    public async Task Detail_shows_times_location_organizer_attendees_and_notes()
    {
        var items = (await _provider.QueryAsync(Panel("work", "team"), FilterDefinition.All, default)).Items;

        var review = await _provider.GetDetailAsync(items.Single(i => i.Title == "Review"), default);
        var holiday = await _provider.GetDetailAsync(items.Single(i => i.Title == "Holiday"), default);

        // Times use the round-trip format. Organizer shows the CN, not the mail address, and
        // Attendees is a count.
        Assert.Equal(
            [("Start", "2026-12-15T10:00:00.0000000+00:00"), ("End", "2026-12-15T11:00:00.0000000+00:00"), ("Location", "Raum Süd"),
             ("Organizer", "Ann"), ("Attendees", "2"), ("Calendar", "TEAM")],
            review.Fields.Select(f => (f.Label, f.Value)));
        Assert.Equal("Bring the numbers", review.TextBody);
        // An all-day end is exclusive in iCalendar; the detail shows the last day.
        Assert.Equal(new DateTimeOffset(2026, 12, 24, 0, 0, 0, TimeSpan.Zero), holiday.Fields[1].Date);
        // Fields[1] is the End field, marked date-only so no time is shown.
        Assert.True(holiday.Fields[1].DateOnly);
    }

    [Fact]
    public async Task Test_reports_name_and_upcoming_count_and_rejects_a_web_page()
    {
        _http.Routes["https://cal.example/login"] = _ => RssHttp.Text("<!DOCTYPE html><html><body>Sign in</body></html>", "text/html");

        // The name comes from X-WR-CALNAME with its leading space trimmed, and 8 is the upcoming
        // count traced in WorkIcs.
        Assert.Equal(new CalendarTestResult("Work", 8), await _provider.TestAsync(new Uri(WorkUrl), default));
        var error = await Assert.ThrowsAsync<CalendarFormatException>(() => _provider.TestAsync(new Uri("https://cal.example/login"), default));
        // An HTML response is rejected as a format error instead of being parsed as an empty
        // calendar.
        Assert.StartsWith("The URL returned a web page", error.Message);
    }

    [Fact]
    public async Task Second_query_is_answered_304_from_the_cache_and_a_changed_link_sends_no_validators()
    {
        var first = await _provider.QueryAsync(Panel("work"), FilterDefinition.All, default);
        var second = await _provider.QueryAsync(Panel("work"), FilterDefinition.All, default);

        Assert.Equal(first.Items.Select(i => i.Id), second.Items.Select(i => i.Id));
        // The first request has no validator. The second sends the stored ETag, gets 304, and
        // yields the same rows from the cache.
        Assert.Equal(["", "\"w1\""], _http.Requests.Select(r => r.IfNoneMatch));

        // The same handler answers under the changed URL.
        _http.Routes[WorkUrl + "?v=2"] = _http.Routes[WorkUrl];
        _credentials.SetPassword(CalendarOptions.CredentialKeyFor("work"), "Work", WorkUrl + "?v=2");
        var moved = await _provider.QueryAsync(Panel("work"), FilterDefinition.All, default);
        Assert.Equal(8, moved.Items.Count);
        // The ETag stored for the old URL is not sent to the new one, and the full body is parsed
        // again into the same eight rows.
        Assert.Equal("", _http.Requests.Last().IfNoneMatch);
    }

    [Fact]
    public async Task Fetch_errors_and_oversized_calendars_are_reported_without_the_url()
    {
        _http.Routes[TeamUrl] = _ => new HttpResponseMessage(HttpStatusCode.Forbidden);
        // A 100-byte limit is smaller than WorkIcs, so work fails on size while team fails on
        // status.
        var fetcher = new CalendarFetcher(_http, new CalendarOptions { MaxDownloadBytes = 100 });
        var provider = new CalendarProvider(fetcher, _credentials, _time, NullLogger<CalendarProvider>.Instance);

        var errors = (await provider.QueryAsync(Panel("work", "team"), FilterDefinition.All, default)).Errors;

        // The size message gives the limit in whole megabytes, so 100 bytes reads as 0. Messages
        // follow source order.
        Assert.Equal(["Calendar is larger than 0 MB.", "HTTP 403 Forbidden"], errors.Select(e => e.Message));
        Assert.DoesNotContain(errors, e => e.Message.Contains("secret-token"));
    }

    /// <summary>Credentials kept in a dictionary, as the Windows store keeps them by key.</summary>
    private sealed class CalendarCredentials : ICredentialStore
    {
        private readonly Dictionary<string, string> _secrets = [];

        /// <summary>
        /// A missing key returns null, which is how the lost source ends up with its error.
        /// </summary>
        public string? GetPassword(string key) => _secrets.GetValueOrDefault(key);

        /// <summary>
        /// Setting a key again replaces the old URL, which the changed-link test relies on.
        /// </summary>
        public void SetPassword(string key, string userName, string password) => _secrets[key] = password;

        public void Delete(string key) => _secrets.Remove(key);
    }
}
