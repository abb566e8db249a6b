using System.Globalization;

namespace DevInbox.Shell.ViewModels;

/// <summary>
/// The "today" the timeline shows and the time tracking counts: EXACTLY the
/// calendar day (midnight to midnight) — not "locale short date", where e.g.
/// an English short date fails to recognise a German date.
///
/// The window is recomputed on every run, so the midnight switch is automatic;
/// nothing gets added or removed when the clock passes midnight.
/// </summary>
internal readonly record struct TodayWindow(
    DateOnly Date, DateTimeOffset Start, DateTimeOffset End, DateTimeOffset Now,
    TimeZoneInfo Zone)
{
    public static TodayWindow For(DateTimeOffset now, TimeZoneInfo zone)
    {
        // now is converted into the zone first, so the date is the zone's calendar day, not the
        // one from now's own offset.
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        var tomorrow = today.AddDays(1);
        // Each midnight gets its own UTC offset, so on a daylight-saving switch day the window
        // lasts 23 or 25 hours.
        return new TodayWindow(
            DateOnly.FromDateTime(today),
            new DateTimeOffset(today, zone.GetUtcOffset(today)),
            new DateTimeOffset(tomorrow, zone.GetUtcOffset(tomorrow)),
            now, zone);
    }

    public DateOnly LocalDate(DateTimeOffset value) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(value, Zone).DateTime);

    public string LocalTime(DateTimeOffset value) =>
        TimeZoneInfo.ConvertTime(value, Zone).ToString("HH:mm", CultureInfo.CurrentCulture);
}
