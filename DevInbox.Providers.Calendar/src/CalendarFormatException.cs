namespace DevInbox.Providers.Calendar;

/// <summary>Thrown anywhere on the path from response text to CalendarAppointments (body not
/// an iCalendar document, or an iCalendar document that could not be parsed).</summary>
public sealed class CalendarFormatException : Exception
{
    /// <summary>
    /// inner holds the underlying parse error; bodies rejected before parsing pass none.
    /// </summary>
    public CalendarFormatException(string message, Exception? inner = null)
        : base(message, inner) { }
}
