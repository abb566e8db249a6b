using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Evaluation;

namespace DevInbox.Providers.Calendar;

/// <summary>
/// ICS text -> Recent ∪ Upcoming CalendarAppointments. Pure -- takes `now` and the
/// local zone as parameters instead of reading a clock or the machine state directly.
/// </summary>
public static class IcsParser
{
    // how far back we look, to catch a meeting that's still running now but began earlier
    private static readonly TimeSpan LookBack = TimeSpan.FromDays(31);

    // refuse, rather than hang, on a feed that explodes combinatorially under RRULE expansion
    private const int MaxOccurrencesScanned = 20_000;

    /// <param name="localZone">Used for floating/zone-less local times and all-day dates
    /// (times with a real zone are resolved via Ical.Net), not TimeZoneInfo.Local directly,
    /// so the result depends only on the arguments.</param>
    public static ParsedCalendar Parse(
        string text, string calendarId, DateTimeOffset now, TimeSpan lookAhead, TimeZoneInfo localZone)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(localZone);
        // BOM / leading whitespace tolerated; reject anything that does not look like an ICS
        // document up front so the user sees "this URL returned a web page", not a library trace.
        // Ical.Net is tolerant: a non-calendar body can still "parse"
        // as zero events, which would look like a calendar with nothing due.
        var body = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        // Compared case-insensitively after the trim, so a BOM or blank lines before the header
        // still pass.
        if (!body.StartsWith("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
        {
            throw new CalendarFormatException(
                body.StartsWith('<')
                    ? "The URL returned a web page, not an iCalendar file (login required or wrong link?)."
                    : "The URL did not return an iCalendar file.");
        }
        Ical.Net.Calendar cal;
        try
        {
            // Events without a UID are assigned a stable hash of their own raw lines. Real Google
            // Calendar feeds have dropped UIDs mid-stream, and one uid-less event otherwise rejects
            // the WHOLE feed -- one dud event hiding every good one after it.
            cal = Ical.Net.Calendar.Load(EnsureUids(body))
                  ?? throw new CalendarFormatException("The iCalendar file is empty.");
        }
        catch (Exception ex) when (ex is not CalendarFormatException)
        {
            // The filter lets the empty-file error through unwrapped; any other library failure is
            // wrapped with its cause.
            throw new CalendarFormatException("The iCalendar file could not be parsed.", ex);
        }

        var name = cal.Properties.Get<string>("X-WR-CALNAME");
        var until = now + lookAhead;
        var from = new CalDateTime((now - LookBack).UtcDateTime, "UTC", hasTime: true);
        var options = new EvaluationOptions { MaxUnmatchedIncrementsLimit = 1000 };

        var list = new List<CalendarAppointment>();
        var scanned = 0;
        foreach (var occ in cal.GetOccurrences<Ical.Net.CalendarComponents.CalendarEvent>(from, options))
        {
            // The cap counts every occurrence seen, including cancelled and finished ones; once
            // exceeded, whatever was collected so far is returned.
            if (++scanned > MaxOccurrencesScanned) { break; }
            var start = ToOffset(occ.Period.StartTime, localZone);
            // Occurrences arrive in chronological order, so the first one beyond the
            // look-ahead ends the scan.
            if (start >= until) { break; }
            var evt = (Ical.Net.CalendarComponents.CalendarEvent)occ.Source;
            if (string.Equals(evt.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase)) { continue; }
            // An occurrence with no effective end is treated as zero-length at its start.
            var end = occ.Period.EffectiveEndTime is { } e ? ToOffset(e, localZone) : start;
            // "live" = it has not finished yet, so completion is judged on end; a zero-length
            // marker counts only while it has not started yet.
            if (end <= now && !(end == start && start >= now)) { continue; }
            // The raw start is passed so that all-day occurrences can be told apart by their
            // missing time.
            list.Add(ToAppointment(evt, calendarId, start, end, occ.Period.StartTime));
        }
        // An absent or blank name is reported as null; a present, non-blank name carries
        // through trimmed.
        return new ParsedCalendar(name is null || string.IsNullOrWhiteSpace(name) ? null : name.Trim(), list);
    }

    private static CalendarAppointment ToAppointment(
        Ical.Net.CalendarComponents.CalendarEvent evt, string calendarId,
        DateTimeOffset start, DateTimeOffset end, CalDateTime rawStart)
    {
        var uid = evt.Uid.Trim();
        var allDay = !rawStart.HasTime;
        // All-day keys use the calendar date itself, so they do not shift with localZone; timed
        // keys use the UTC instant as yyyyMMddTHHmmssZ.
        var startKey = allDay
            ? rawStart.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
            : start.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        // The first id is per occurrence, the second per series. Only absolute http/https URLs are
        // kept; RDATEs and RECURRENCE-ID overrides also mark an event recurring.
        return new CalendarAppointment(
            $"{calendarId}:{uid}:{startKey}",
            $"{calendarId}:{uid}",
            string.IsNullOrWhiteSpace(evt.Summary) ? "(no title)" : evt.Summary.Trim(),
            start, end, allDay,
            Clean(evt.Location), Clean(evt.Description),
            OrganizerName(evt.Organizer),
            evt.Url is { IsAbsoluteUri: true } u && (u.Scheme is "https" or "http") ? u : null,
            evt.RecurrenceRule is not null || evt.RecurrenceDates.GetAllDates().Any()
                                          || evt.RecurrenceIdentifier is not null,
            evt.LastModified is { } lm ? new DateTimeOffset(lm.AsUtc, TimeSpan.Zero) : null,
            evt.Attendees.Count);
    }

    /// <summary>
    /// Zoned times become a UTC instant; floating times and all-day dates use localZone's offset,
    /// with all-day dates at local midnight.
    /// </summary>
    internal static DateTimeOffset ToOffset(CalDateTime value, TimeZoneInfo localZone)
    {
        if (value.HasTime && !value.IsFloating)
        {
            return new DateTimeOffset(value.AsUtc, TimeSpan.Zero);
        }
        // all-day or floating: the given local zone
        var local = value.HasTime ? value.Value : value.Date.ToDateTime(TimeOnly.MinValue);
        // Unspecified kind: the offset is looked up as a time in localZone, and DateTimeOffset accepts it.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, localZone.GetUtcOffset(local));
    }

    private static string? OrganizerName(Ical.Net.DataTypes.Organizer? organizer)
    {
        if (organizer is null) { return null; }
        if (!string.IsNullOrWhiteSpace(organizer.CommonName)) { return organizer.CommonName!.Trim(); }
        var value = organizer.Value?.ToString();
        // Only the mailto: prefix is stripped ("mailto:a@b" gives "a@b"); other values are
        // returned unchanged.
        return value?.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) == true
            ? value[7..] : value;
    }

    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Gives every VEVENT that lacks a UID one, derived from a SHA-256 of the event's raw
    /// lines (nested subcomponents included verbatim). Deterministic, so the same event keeps
    /// the same id across fetches. Lines are re-emitted with CRLF line endings.
    /// </summary>
    internal static string EnsureUids(string text)
    {
        if (!text.Contains("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase)) { return text; }
        var sb = new StringBuilder(text.Length + 256);
        // Splitting on LF and trimming CR handles LF and CRLF input alike.
        var lines = text.Split('\n');
        var block = new List<string>();
        var depth = 0;
        var hasUid = false;
        var inEvent = false;
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            if (!inEvent)
            {
                if (line.Equals("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase))
                {
                    inEvent = true;
                    hasUid = false;
                    depth = 0;
                    block.Clear();
                }
                else { sb.Append(line).Append("\r\n"); continue; }
            }
            block.Add(line);
            // The opening BEGIN:VEVENT is the first block line and must not count as a nested
            // component.
            if (block.Count == 1) { continue; }
            // Nested components such as VALARM raise depth, so their END does not close the event
            // and a UID inside them does not count.
            if (line.StartsWith("BEGIN:", StringComparison.OrdinalIgnoreCase)) { depth++; continue; }
            if (line.StartsWith("END:", StringComparison.OrdinalIgnoreCase))
            {
                if (depth > 0) { depth--; continue; }
                if (!hasUid)
                {
                    // Hashing the LF-joined block before the UID goes in makes the id the same for
                    // LF and CRLF feeds; the id is "h" plus 16 hex digits (64 bits).
                    var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', block)));
                    block.Insert(1, "UID:h" + Convert.ToHexStringLower(hash)[..16]);
                }
                foreach (var l in block) { sb.Append(l).Append("\r\n"); }
                inEvent = false;
                continue;
            }
            if (depth == 0 && (line.StartsWith("UID:", StringComparison.OrdinalIgnoreCase)
                            || line.StartsWith("UID;", StringComparison.OrdinalIgnoreCase)))
            {
                hasUid = true;
            }
        }
        // unterminated VEVENT at EOF: emit as-received and let Ical.Net give its real verdict
        if (inEvent) { foreach (var l in block) { sb.Append(l).Append("\r\n"); } }
        return sb.ToString();
    }
}
