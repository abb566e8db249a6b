using System.Text.Json.Serialization;
using DevInbox.Core.Models;
using DevInbox.Providers.GlitchTip;

namespace DevInbox.Shell.Settings;

/// <summary>A GlitchTip connection to a GlitchTip instance. The password lives in the
/// Windows Credential Manager under <see cref="CredentialKey"/>; <see cref="OrganizationName"/>
/// is remembered.</summary>
public sealed class GlitchTipSettings : IConnectionSettings<GlitchTipPanelSettings>
{
    public string Id { get; set; } = "glitchtip-conn-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>The instance URL: <c>https://glitch.example.com/</c> or a bare host
    /// (defaults to https), with or without a trailing slash.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>URL slug of the organization — it scopes every panel of the connection.</summary>
    public string Organization { get; set; } = "";

    /// <summary>Name of the organization; remembered after a successful connection. Empty until then.</summary>
    public string? OrganizationName { get; set; }

    /// <summary>
    /// Prefers the remembered organization name over the slug and the parsed host over the raw
    /// text; an unparsable URL is shown as typed.
    /// </summary>
    [JsonIgnore]
    public string DisplayName =>
        $"{(string.IsNullOrWhiteSpace(OrganizationName) ? Organization : OrganizationName)} @ " +
        (GlitchTipOptions.TryParseUrl(BaseUrl, out var baseUri, out _) ? baseUri.Host : BaseUrl);
    /// <summary>
    /// Every unparsable URL maps to the same fixed key, so such connections share one entry until
    /// their URL parses.
    /// </summary>
    [JsonIgnore]
    public string CredentialKey => GlitchTipOptions.TryParseUrl(BaseUrl, out var baseUri, out _)
        ? GlitchTipOptions.CredentialKeyFor(baseUri)
        : "glitchtip:invalid";
    /// <summary>
    /// Needs both a parsable URL and a non-blank organization slug.
    /// </summary>
    public bool IsConfigured => GlitchTipOptions.TryParseUrl(BaseUrl, out _, out _) &&
                                !string.IsNullOrWhiteSpace(Organization);

    public List<GlitchTipPanelSettings> Panels { get; set; } = [];
}

/// <summary>One remembered GlitchTip project: slug (round-trips to the api) plus the
/// display name it had when the list was last read.</summary>
public sealed class GlitchTipProjectRef
{
    /// <summary>
    /// Id holds the slug sent to the API; Name is only the label remembered at the last read and
    /// may be outdated.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>
/// GlitchTip panel: the unresolved issues of the organization — a free-form panel,
/// no GlitchTip-specific panel types.
/// </summary>
public sealed class GlitchTipPanelSettings : IPanelSettings
{
    public string Id { get; set; } = "glitchtip-" + Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public bool FlashTaskbar { get; set; }
    public bool Notifications { get; set; }

    /// <summary>Projects the panel shows (by slug, names remembered alongside);
    /// empty = all projects the token sees.</summary>
    public List<GlitchTipProjectRef> Projects { get; set; } = [];

    /// <summary>Whether to show unresolved issues only (default) instead of everything.</summary>
    public bool UnresolvedOnly { get; set; } = true;

    /// <summary>GlitchTip's issue search syntax, sent as the <c>query</c> parameter — clear text.</summary>
    public string Search { get; set; } = "";

    /// <summary>Environment by name, e.g. <c>production</c> — clear text, not an opaque id.</summary>
    public string Environment { get; set; } = "";

    /// <summary>
    /// Defaults: poll every five minutes, keep at most 100 issues.
    /// </summary>
    public int RefreshMinutes { get; set; } = 5;
    public int MaxItems { get; set; } = 100;
    /// <summary>
    /// Sources below always yields exactly one "issues" source; with no projects its label is the
    /// localized all-projects text, otherwise the names joined, e.g. "api, web".
    /// </summary>
    public List<FilterTabSettings> FilterTabs { get; set; } = [];

    /// <summary>The sources the panel configuration produces.</summary>
    public IReadOnlyList<SourceRef> Sources() =>
    [
        new SourceRef("issues",
            Projects.Count == 0
                ? Shell.Infrastructure.L.T("GlitchTipPanel_AllProjects")
                : string.Join(", ", Projects.Select(p => p.Name)),
            GlitchTipSources.Issues(Projects.Select(p => p.Id), UnresolvedOnly, Search, Environment)),
    ];
}
