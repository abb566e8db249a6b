using System.Text.Json.Serialization;
using DevInbox.Core.Models;
using DevInbox.Providers.GitHub;

namespace DevInbox.Shell.Settings;

/// <summary>A GitHub connection to github.com or an on-premise host. The password lives in the
/// Windows Credential Manager under <see cref="CredentialKey"/>; <see cref="Login"/> is remembered.</summary>
public sealed class GitHubSettings : IConnectionSettings<GitHubPanelSettings>
{
    public string Id { get; set; } = "github-conn-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Host of the instance: <c>github.com</c> or a bare on-premise host.</summary>
    public string Host { get; set; } = "github.com";

    /// <summary>Login name of the account; remembered after a successful connection. Empty until then.</summary>
    public string? Login { get; set; }

    /// <summary>
    /// Falls back to the bare host until a login has been remembered.
    /// </summary>
    [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(Login) ? Host : $"{Login} @ {Host}";
    /// <summary>
    /// The key depends only on Host, so two connections to the same host share one stored password.
    /// </summary>
    [JsonIgnore] public string CredentialKey => GitHubOptions.CredentialKeyFor(Host);
    /// <summary>
    /// Has no JsonIgnore, so the value is also written to the file; a host NormalizeHost rejects
    /// leaves the connection unconfigured.
    /// </summary>
    public bool IsConfigured => GitHubOptions.NormalizeHost(Host) is not null;

    public List<GitHubPanelSettings> Panels { get; set; } = [];
}

/// <summary>GitHub panel: one preset or a combined panel plus free-form query, optionally repositories.</summary>
public sealed class GitHubPanelSettings : IPanelSettings
{
    public string Id { get; set; } = "github-" + Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";

    /// <summary>Which source/preset this panel shows. <see cref="GitHubPanelType.Combined"/> combines the checkboxes below.</summary>
    public GitHubPanelType Type { get; set; } = GitHubPanelType.Combined;

    // Combined only: choose your combination.
    public bool ReviewRequested { get; set; } = true;
    public bool Assigned { get; set; } = true;
    public bool MineReadyToMerge { get; set; } = true;
    /// <summary>
    /// Off by default, unlike the three checkboxes above.
    /// </summary>
    public bool MineFailingChecks { get; set; }
    /// <summary>Shows a desktop notification on new items.</summary>
    public bool Notifications { get; set; }
    public bool FlashTaskbar { get; set; }

    /// <summary>GitHub qualifiers attached to presets (e.g. <c>org:my-org repo:my-org/my-repo -label:wip</c>).</summary>
    public string Qualifiers { get; set; } = "";

    /// <summary>Full free-form query for the custom panel, in GitHub search syntax.</summary>
    public string CustomQuery { get; set; } = "";

    /// <summary>Repositories whose workflow runs the panel polls. Names start as
    /// written for the heading; polling keys are lowercased.</summary>
    public List<string> Repositories { get; set; } = [];

    /// <summary>Branch filter for the runs sources; empty polls the default branch.</summary>
    public string RunBranch { get; set; } = "";
    /// <summary>
    /// Defaults: poll every five minutes, keep at most 100 items.
    /// </summary>
    public int RefreshMinutes { get; set; } = 5;
    public int MaxItems { get; set; } = 100;
    public List<FilterTabSettings> FilterTabs { get; set; } = [];

    // Source ids: "review", "assigned", "ready", "failing", "custom", "runs:<repo>".

    /// <summary>The sources the panel configuration produces.</summary>
    public IReadOnlyList<SourceRef> Sources()
    {
        // Any unlisted type, Combined included, falls through to the checkbox combination; a blank
        // custom query yields no source at all.
        return Type switch
        {
            GitHubPanelType.ReviewRequested =>
            [
                new SourceRef("review", "Review", GitHubSources.ReviewRequested(Qualifiers)),
            ],
            GitHubPanelType.Assigned =>
            [
                new SourceRef("assigned", "Zugewiesen", GitHubSources.Assigned(Qualifiers)),
            ],
            GitHubPanelType.MineReadyToMerge =>
            [
                new SourceRef("ready", "Mein PR", GitHubSources.MineReadyToMerge(Qualifiers)),
            ],
            GitHubPanelType.MineFailingChecks =>
            [
                new SourceRef("failing", "Mein PR", GitHubSources.MineFailingChecks(Qualifiers)),
            ],
            GitHubPanelType.FailedRuns => [.. RunSources()],
            GitHubPanelType.CustomSearch =>
                string.IsNullOrWhiteSpace(CustomQuery)
                    ? []
                    : [new SourceRef("custom", "Suche", GitHubSources.Custom(CustomQuery))],
            _ => CombinedSources(),
        };
    }

    /// <summary>The checkbox combination plus the run sources.</summary>
    private List<SourceRef> CombinedSources()
    {
        var sources = new List<SourceRef>();
        if (ReviewRequested)
            sources.Add(new SourceRef("review", "Review", GitHubSources.ReviewRequested(Qualifiers)));
        if (Assigned)
            sources.Add(new SourceRef("assigned", "Zugewiesen", GitHubSources.Assigned(Qualifiers)));
        if (MineReadyToMerge)
            sources.Add(new SourceRef("ready", "Mein PR", GitHubSources.MineReadyToMerge(Qualifiers)));
        // Shares the "Mein PR" label with "ready"; only the id tells the two apart.
        if (MineFailingChecks)
            sources.Add(new SourceRef("failing", "Mein PR", GitHubSources.MineFailingChecks(Qualifiers)));
        // A blank query adds nothing; a non-blank one is passed untrimmed.
        if (!string.IsNullOrWhiteSpace(CustomQuery))
            sources.Add(new SourceRef("custom", "Suche", GitHubSources.Custom(CustomQuery)));
        // Run sources come last; repositories differing only in case, e.g. "Org/Repo" and
        // "org/repo", yield one "runs:org/repo" source headed with the first spelling.
        sources.AddRange(RunSources());
        return sources;
    }

    /// <summary>One <c>runs:&lt;repo&gt;</c> source per configured repository.</summary>
    private IEnumerable<SourceRef> RunSources() =>
        Repositories
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .DistinctBy(r => r.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(r => new SourceRef("runs:" + r.Trim().ToLowerInvariant(), r.Trim(),
                GitHubSources.Runs(r, RunBranch, OnlyMyRuns)));

    /// <summary>Failed-runs panel only: just your own runs, not everyone's failures.</summary>
    public bool OnlyMyRuns { get; set; }
}
