/*
 * Exposes the current user settings and the demo flag, with Save, Apply and a Changed event.
 */
namespace DevInbox.Shell.Settings;

public interface ISettingsService
{
    UserSettings Current { get; }
    bool IsDemo { get; }
    event EventHandler? Changed;
    void Save();
    void Apply();
}
