namespace DevInbox.Shell.Settings;

/// <summary>A watched folder: all matching files in it form the unread set.</summary>
public sealed class WatchedFolderSettings
{
    /// <summary>
    /// Folder ids use a "d" prefix; the panel's own id uses "dir-".
    /// </summary>
    public string Id { get; set; } = "d" + Guid.NewGuid().ToString("N")[..10];
    public string Name { get; set; } = "";

    /// <summary>Absolute path of the watched folder.</summary>
    public string Path { get; set; } = "";

    /// <summary>Glob pattern, e.g. <c>*.md</c>; empty = all files.</summary>
    public string Pattern { get; set; } = "";

    /// <summary>
    /// Off by default, so only files directly in Path count.
    /// </summary>
    public bool IncludeSubfolders { get; set; }
}

/// <summary>A folder panel: all files of one or more watched folders, refreshed in regular intervals.</summary>
public sealed class FolderPanelSettings : IPanelSettings
{
    public string Id { get; set; } = "dir-" + Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    /// <summary>Watched folders — usually one, but several possible (set in settings).</summary>
    public List<WatchedFolderSettings> Folders { get; set; } = [];
    /// <summary>
    /// Defaults: refresh every five minutes, list at most 200 files.
    /// </summary>
    public int RefreshMinutes { get; set; } = 5;
    public int MaxItems { get; set; } = 200;
    public bool FlashTaskbar { get; set; }
    public bool Notifications { get; set; }
    public List<FilterTabSettings> FilterTabs { get; set; } = [];
}
