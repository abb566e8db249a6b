namespace DevInbox.Providers.Calendar;

/// <summary>
/// One fetched+parsed feed, returned as a whole: the feed's display name (X-WR-CALNAME,
/// trimmed, or null when absent or blank) and the appointments that are still running or
/// coming up within the look-ahead.
/// </summary>
public sealed record ParsedCalendar(
    string? Name,
    IReadOnlyList<CalendarAppointment> Appointments);
