/*
 * Gives typed access to the bookmark panel list stored in the "BookmarkPanels" section of the user
 * settings.
 */
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

public static class BookmarkSettingsExtensions
{
    public static List<BookmarkPanelSettings> BookmarkPanels(this UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.Section<List<BookmarkPanelSettings>>("BookmarkPanels");
    }
}
