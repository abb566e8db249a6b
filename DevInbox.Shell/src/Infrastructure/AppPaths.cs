using System.IO;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Infrastructure;

/// <summary>
/// Where the shell keeps its files: one root per profile, with the settings file, the dock
/// layout, the state documents, temp files, logs and the embedded browser's data beneath it.
/// </summary>
/// <param name="root">The profile's folder.</param>
public sealed class AppPaths(string root)
{
    /// <summary>The folder every other path lies under.</summary>
    public string Root { get; } = root;

    /// <summary>The user settings (JSON).</summary>
    public string UserSettingsFile => Path.Combine(Root, "user-settings.json");

    /// <summary>The dock layout (XML).</summary>
    public string LayoutFile => Path.Combine(Root, "layout.xml");

    /// <summary>The state documents: seen items, read states, time tracking.</summary>
    public string StateDirectory => Path.Combine(Root, "state");

    /// <summary>Attachments and other files written only to be opened.</summary>
    public string TempDirectory => Path.Combine(Root, "temp");

    /// <summary>The log files.</summary>
    public string LogDirectory => Path.Combine(Root, "logs");

    /// <summary>The embedded browser's user data (cookies, cache).</summary>
    public string BrowserDataDirectory => Path.Combine(Root, "browser");

    /// <summary>
    /// The paths of a profile under the user's application data: the demo has a root of its own,
    /// so a demo run never rewrites the user's settings.
    /// </summary>
    public static AppPaths For(ShellProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return new AppPaths(Path.Combine(appData, profile.IsDemo ? "DevInbox.Demo" : "DevInbox"));
    }
}
