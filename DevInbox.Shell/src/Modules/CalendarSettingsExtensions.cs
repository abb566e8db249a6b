/*
 * Gives typed access to the calendar panel list stored in the "CalendarPanels" section of the user
 * settings.
 */
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

public static class CalendarSettingsExtensions
{
    public static List<CalendarPanelSettings> CalendarPanels(this UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.Section<List<CalendarPanelSettings>>("CalendarPanels");
    }
}
