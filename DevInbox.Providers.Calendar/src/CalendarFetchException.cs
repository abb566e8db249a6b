namespace DevInbox.Providers.Calendar;

/// <summary>
/// A calendar request failed: HTTP status, timeout, connection or size cap. The message never
/// carries the URL, because the URL is the secret.
/// </summary>
public sealed class CalendarFetchException(string message, Exception? inner = null) : Exception(message, inner);
