using System.Text.Json.Serialization;
using DevInbox.Core.Filtering;

namespace DevInbox.Shell.Settings;

/// <summary>
/// One Jira instance — the unit that holds a Jira account. Every panel below shares this
/// one account; each panel is an independent JQL view of it.
/// </summary>
public sealed class JiraSettings : IConnectionSettings<JiraPanelSettings>
{
    public const string LegacyId = "jira";

    /// <summary>
    /// The "jira-conn-" prefix keeps connection IDs apart from panel IDs, which start with "jira-".
    /// </summary>
    public string Id { get; set; } = "jira-conn-" + Guid.NewGuid().ToString("N")[..8];

    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            return !Uri.TryCreate(BaseUrl, UriKind.Absolute, out Uri? uri) ? BaseUrl : uri.Host;
        }
    }

    /// <summary>
    /// The instance's address (e.g. <c>https://acme.atlassian.net</c>) — not ending in
    /// <c>/rest/api/2/…</c>.
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// For <see cref="JiraAuth.Basic"/>: an email address or login name.
    /// </summary>
    public string Username { get; set; } = string.Empty;

    public JiraAuth Auth { get; set; } = JiraAuth.Token;

    /// <summary>Every JQL view of this instance.</summary>
    public List<JiraPanelSettings> Panels { get; set; } = [];

    /// <summary>
    /// Only BaseUrl counts here; Username and Auth are not checked.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl);
}

/// <summary>
/// One JQL view of a <see cref="JiraSettings"/> instance.
/// </summary>
public sealed class JiraPanelSettings : IPanelSettings
{
    public string Id { get; set; } = "jira-" + Guid.NewGuid().ToString("N")[..8];

    public string Name { get; set; } = string.Empty;

    public string? FilterId { get; set; }
    public string? FilterName { get; set; }
    public bool FlashTaskbar { get; set; }
    public bool Notifications { get; set; }

    /// <summary>
    /// A saved filter wins over Jql: FilterId "10042" yields "filter = 10042" and Jql is ignored.
    /// Without a filter the trimmed Jql is used, which may be empty.
    /// </summary>
    public string EffectiveJql => string.IsNullOrWhiteSpace(FilterId) ? Jql.Trim() : $"filter = {FilterId}";

    /// <summary>The search itself — plain JQL.</summary>
    public string Jql { get; set; } = string.Empty;

    /// <summary>Minutes between refreshes of this one view.</summary>
    public int RefreshMinutes { get; set; } = 5;

    public int MaxItems { get; set; } = 200;

    /// <summary>The panel's own tab view. The "All" tab mirrors the panel's root filter.</summary>
    public List<FilterTabSettings> FilterTabs { get; set; } = [];
}
