namespace DevInbox.Providers.Outlook;

/// <summary>An inline image for a mail body: its MIME type and raw bytes.</summary>
public sealed record OutlookInlineImage(string MimeType, byte[] Content);

/// <summary>A mail folder's path, item count, and any problem reported while checking it.</summary>
public sealed record OutlookFolderCheck(string Folder, int? ItemCount, string? Error);

/// <summary>Raised for Outlook communicator failures.</summary>
public sealed class OutlookException : Exception
{
    public OutlookException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// How a dev-inbox path maps onto Outlook folders. The inbox is addressed by its well-known
/// "INBOX" name.
/// </summary>
public static class OutlookFolders
{
    /// <summary>The account's inbox.</summary>
    public const string Inbox = "INBOX";

    /// <summary>Splits a dev-inbox path into its non-empty, separator-normalised segments.</summary>
    public static IReadOnlyList<string> Split(string? path)
        => (path ?? string.Empty).Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Matches the well-known inbox name case-insensitively.</summary>
    public static bool IsInbox(string segment)
        => string.Equals(segment, Inbox, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Renders a path the way Outlook's folder routines accept it: segments joined by "\" with the
    /// first segment spelled "INBOX" when it names the inbox.
    /// </summary>
    public static string Normalize(string? path)
    {
        // Both separators are accepted, and blank or whitespace-only segments are dropped, so "
        // inbox/ Work//Sub " gives ["inbox", "Work", "Sub"].
        var segments = Split(path).ToArray();
        // Only the first segment is respelled, so a nested folder named "inbox" keeps its casing.
        if (segments.Length > 0 && IsInbox(segments[0])) segments[0] = Inbox;
        // The example above becomes "INBOX\Work\Sub"; a null or empty path returns an empty
        // string.
        return string.Join('\\', segments);
    }
}
