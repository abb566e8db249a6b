using System.Text.Json.Serialization;

namespace DevInbox.Shell.Settings;

/// <summary>Per-panel scope for a Todoist connection.</summary>
public sealed class TodoistPanelSettings : IPanelSettings
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = string.Empty;

    public List<string> ProjectIds { get; set; } = new();
    public List<string> FilterIds { get; set; } = new();
    public int? MinPriority { get; set; }
    public string? LabelFilter { get; set; }

    public int RefreshMinutes { get; set; } = 15;
    public int MaxItems { get; set; } = 200;
    public bool FlashTaskbar { get; set; }
    public bool Notifications { get; set; }
    public List<FilterTabSettings> FilterTabs { get; set; } = new();
}

public sealed class TodoistSettings : IConnectionSettings<TodoistPanelSettings>
{
    public const string LegacyId = "todoist";
    public const string LegacyCredentialKey = "DevInbox.Todoist.ApiToken";

    public bool Enabled { get; set; }
    public string Id { get; set; } = LegacyId;
    public string CredentialManagerKey { get; set; } = LegacyCredentialKey;

    [JsonIgnore] public string DisplayName => Id;
    /// <summary>
    /// IsConfigured reflects only Enabled; it does not check whether a token exists under
    /// CredentialManagerKey.
    /// </summary>
    [JsonIgnore] public bool IsConfigured => Enabled;

    public List<TodoistPanelSettings> Panels { get; set; } = new();

    public static TodoistSettings CreateNew()
    {
        var id = "todoist-" + Guid.NewGuid().ToString("N")[..8];
        return new TodoistSettings { Id = id, CredentialManagerKey = $"todoist:{id}" };
    }
}
