using System;
using System.Collections.Generic;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

/// <summary>
/// Shell accessors for the Jira source module's "JiraConnections" section. Keys and section stay
/// plain strings so shell references survive an eventual extraction into a class library.
/// </summary>
/// <remarks>
/// Connections are shared; panels are individual.
/// </remarks>
public static class JiraSettingsExtensions
{
    /// <summary>The raw Jira connection list without migration.</summary>
    public static List<JiraSettings> JiraConnections(this UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The section is returned as stored, with no migration here. Callers get the current shape
        // only after MigrateSettings has run at load.
        return settings.Section<List<JiraSettings>>("JiraConnections");
    }

    /// <summary>The shared Jira connection belonging to a panel, or null when unknown.</summary>
    public static JiraSettings? JiraConnectionOf(this UserSettings settings, string panelId)
        => settings.JiraConnections().Find(j => j.Panels.Exists(p => p.Id == panelId));
}
