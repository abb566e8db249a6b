/*
 * Gives access to the folder panel list stored in the "FolderPanels" section of the user settings.
 */
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

/// <summary>Liest die Ordner-Panels aus den Einstellungen.</summary>
public static class FolderSettingsExtensions
{
    public static List<FolderPanelSettings> FolderPanels(this UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Callers change this list directly; FolderModule adds, replaces and removes panels on it.
        return settings.Section<List<FolderPanelSettings>>("FolderPanels");
    }
}
