namespace DevInbox.Shell.Settings;

/// <summary>A CalDAV calendar: its host plus credentials (in the Windows Credential Manager).</summary>
public sealed class CalendarSettings
{
    /// <summary>
    /// Calendar ids use a "c" prefix and ten hex characters; panel ids use "cal-" and eight.
    /// </summary>
    public string Id { get; set; } = "c" + Guid.NewGuid().ToString("N")[..10];
    public string Name { get; set; } = "";

    /// <summary>Example: <c>cal.example.com</c> — https and the <c>/dav/calendars/...</c> path are derived by the provider.</summary>
    public string Host { get; set; } = "";
}

/// <summary>Upcoming appointments from one or more CalDAV calendars (e.g. Nextcloud).</summary>
public sealed class CalendarPanelSettings : IPanelSettings
{
    public string Id { get; set; } = "cal-" + Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    /// <summary>
    /// No password is kept in this list; each calendar's credentials sit in the Credential Manager.
    /// </summary>
    public List<CalendarSettings> Calendars { get; set; } = [];
    /// <summary>How many days ahead (1..60).</summary>
    public int DaysAhead { get; set; } = 14;
    /// <summary>
    /// Defaults: poll every 15 minutes, list at most 200 appointments.
    /// </summary>
    public int RefreshMinutes { get; set; } = 15;
    public int MaxItems { get; set; } = 200;
    /// <summary>Shows a desktop notification shortly before an appointment begins (default: off).</summary>
    public bool Notifications { get; set; }
    public bool FlashTaskbar { get; set; }
    public List<FilterTabSettings> FilterTabs { get; set; } = [];
}
