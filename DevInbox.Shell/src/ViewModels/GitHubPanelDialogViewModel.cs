using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Core.Models;
using DevInbox.Shell.Settings;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Infrastructure;

namespace DevInbox.Shell.ViewModels;

/// <summary>
/// Backs the GitHub panel editor: which fetch mode the panel runs (review requests,
/// assigned, my ready-to-merge / failing pull requests, failed runs, a custom search, or all
/// pull-request sources combined) plus, for the Actions modes, the repositories, and a test
/// fetch through the panel's connection.
/// </summary>
public sealed partial class GitHubPanelDialogViewModel : ObservableObject
{
    private readonly GitHubPanelSettings _panel;
    private readonly IGitHubConnector? _connector;
    private readonly string? _connectionId;

    /// <summary>True when the dialog creates a new panel.</summary>
    public bool IsNew { get; }

    public GitHubPanelDialogViewModel(GitHubPanelSettings panel, IGitHubConnector? connector, string? connectionId,
        bool isNew)
    {
        ArgumentNullException.ThrowIfNull(panel);
        _panel = panel;
        _connector = connector;
        _connectionId = connectionId;
        IsNew = isNew;

        _name = panel.Name;
        _type = panel.Type;
        _reviewRequested = panel.ReviewRequested;
        _assigned = panel.Assigned;
        _mineReadyToMerge = panel.MineReadyToMerge;
        _mineFailingChecks = panel.MineFailingChecks;
        _qualifiers = panel.Qualifiers;
        _customQuery = panel.CustomQuery;
        // The repositories are shown one per line, which Write splits again on line breaks.
        _repositories = string.Join(Environment.NewLine, panel.Repositories);
        _runBranch = panel.RunBranch;
        _onlyMyRuns = panel.OnlyMyRuns;
        // The numbers are edited as text in the current culture and parsed back with the same
        // culture in Write.
        _refreshMinutes = panel.RefreshMinutes.ToString(System.Globalization.CultureInfo.CurrentCulture);
        _maxItems = panel.MaxItems.ToString(System.Globalization.CultureInfo.CurrentCulture);
        _flashTaskbar = panel.FlashTaskbar;
    }

    /// <summary>Dialog heading.</summary>
    public string Heading => IsNew ? L.T("GitHubPanel_TitleNew") : L.T("GitHubPanel_TitleEdit");

    /// <summary>Choices of the type selector.</summary>
    public IReadOnlyList<KeyValuePair<GitHubPanelType, string>> Types { get; } =
        Enum.GetValues<GitHubPanelType>()
            .Select(t => new KeyValuePair<GitHubPanelType, string>(t, TypeName(t)))
            .ToList();

    /// <summary>The default name follows the type selection until the name is edited by hand,
    /// then it is left alone: picking another type later must not overwrite the user's own
    /// title.</summary>
    partial void OnTypeChanged(GitHubPanelType oldValue, GitHubPanelType newValue)
    {
        var current = Name.Trim();
        // The name counts as untouched when it is blank, the generic default, or the previous
        // type's name.
        if (current.Length == 0 || current == L.T("GitHubPanel_DefaultName")
            || current == TypeName(oldValue))
        {
            Name = TypeName(newValue);
        }
    }

    [ObservableProperty] private string _name;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCombined), nameof(ShowQualifiers),
        nameof(ShowCustomQuery), nameof(ShowRuns), nameof(CustomQueryLabel))]
    private GitHubPanelType _type;
    [ObservableProperty] private bool _reviewRequested;
    [ObservableProperty] private bool _assigned;
    [ObservableProperty] private bool _mineReadyToMerge;
    [ObservableProperty] private bool _mineFailingChecks;
    [ObservableProperty] private string _qualifiers;
    [ObservableProperty] private string _customQuery;
    [ObservableProperty] private string _repositories;
    [ObservableProperty] private string _runBranch;
    [ObservableProperty] private bool _onlyMyRuns;
    [ObservableProperty] private string _refreshMinutes;
    [ObservableProperty] private string _maxItems;

    /// <summary>Whether this panel flashes the taskbar for new items.</summary>
    [ObservableProperty] private bool _flashTaskbar;

    /// <summary>
    /// Changing IsBusy refreshes CanTest, so Test cannot start again while a run is in progress.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TestCommand))] private bool _isBusy;
    [ObservableProperty] private string? _message;

    public bool IsCombined => Type == GitHubPanelType.Combined;
    public bool ShowQualifiers => Type is not (GitHubPanelType.FailedRuns or GitHubPanelType.CustomSearch);
    public bool ShowCustomQuery => Type is GitHubPanelType.CustomSearch or GitHubPanelType.Combined;
    public bool ShowRuns => Type is GitHubPanelType.FailedRuns or GitHubPanelType.Combined;
    public string CustomQueryLabel => IsCombined ? L.T("GitHubPanel_Custom") : L.T("GitHubPanel_Query");

    /// <summary>The panel's display name for this type, used as the default name.</summary>
    internal static string TypeName(GitHubPanelType type) => L.T("GitHubPanel_Type" + type);

    /// <summary>Fetches each source of the panel once and shows the count or the error of
    /// each.</summary>
    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task Test()
    {
        // Test validates into a throwaway draft, so the edited panel stays unchanged until Apply,
        // while applying exactly the same rules as Apply.
        var draft = new GitHubPanelSettings();
        var error = Write(draft);
        if (error != null)
        {
            Message = error;
            return;
        }

        IsBusy = true;
        Message = L.T("Jira_Testing");
        var results = new List<string>();
        try
        {
            foreach (var source in draft.Sources())
            {
                // Each source has its own try, so one failing source gets its own "✖" line and the
                // remaining sources are still counted.
                try
                {
                    var count = await _connector!.CountAsync(_connectionId, source.Address);
                    results.Add(SourceLabel(source.Id, source.Name) + ": "
                                + count.ToString(System.Globalization.CultureInfo.CurrentCulture));
                }
                catch (Exception ex)
                {
                    results.Add(SourceLabel(source.Id, source.Name) + ": ✖ " + ex.Message);
                }
            }
            Message = string.Join(Environment.NewLine, results);
        }
        finally
        {
            // Resetting in finally re-enables the Test command even if something outside the
            // per-source catch throws.
            IsBusy = false;
        }
    }

    private bool CanTest() => !IsBusy;

    private static string SourceLabel(string id, string name) => id switch
    {
        "review" => L.T("GitHubPanel_ReviewRequested"),
        "assigned" => L.T("GitHubPanel_Assigned"),
        "ready" => L.T("GitHubPanel_MineReady"),
        "failing" => L.T("GitHubPanel_MineFailing"),
        "custom" => L.T("GitHubPanel_Custom"),
        _ => L.F("GitHubPanel_RunsOf", name)
    };

    /// <summary>Validates the input and writes it to the panel; returns the error or null.</summary>
    public string? Apply() => Write(_panel);

    /// <summary>Validates the input and fills the given settings; returns the error or null.</summary>
    private string? Write(GitHubPanelSettings target)
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            return L.T("FeedPanel_NameRequired");
        }

        // Entries may be separated by line breaks, commas or semicolons. Blank input gives an
        // empty list, which passes here and is judged by the Sources() check at the end.
        var repositories = Repositories.Split(new[] { '\r', '\n', ',', ';' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeRepository).ToList();
        // After normalizing, every entry must be exactly "owner/name" with one slash and no space.
        // A bare "repo" keeps zero slashes and is rejected.
        if (repositories.Exists(r => r.Length == 0 || r.Count(c => c == '/') != 1 || r.Contains(' ')))
        {
            return L.T("GitHubPanel_RepositoryInvalid");
        }

        // There is no upper bound on the interval, only a minimum of one minute.
        if (!int.TryParse(RefreshMinutes, System.Globalization.CultureInfo.CurrentCulture,
            out var refreshMinutes) || refreshMinutes < 1)
        {
            return L.F("FeedPanel_RefreshInvalid", 1);
        }

        // The item limit must lie between 10 and 1000 inclusive.
        if (!int.TryParse(MaxItems, System.Globalization.CultureInfo.CurrentCulture,
            out var maxItems) || maxItems is < 10 or > 1000)
        {
            return L.T("JiraPanel_MaxItemsInvalid");
        }

        target.Name = Name.Trim();
        target.Type = Type;
        target.ReviewRequested = ReviewRequested;
        target.Assigned = Assigned;
        target.MineReadyToMerge = MineReadyToMerge;
        target.MineFailingChecks = MineFailingChecks;
        target.Qualifiers = Qualifiers.Trim();
        target.CustomQuery = CustomQuery.Trim();
        // Duplicates that differ only in case collapse to the first spelling given.
        target.Repositories = repositories.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        target.RunBranch = RunBranch.Trim();
        target.OnlyMyRuns = OnlyMyRuns;
        target.RefreshMinutes = refreshMinutes;
        target.MaxItems = maxItems;
        target.FlashTaskbar = FlashTaskbar;

        // Sources() reads the fields written just above, so this check must come after them. The
        // target keeps those values even when an error is returned here.
        return target.Sources().Count > 0 ? null
            : Type switch
            {
                GitHubPanelType.FailedRuns => L.T("GitHubPanel_RepositoryRequired"),
                GitHubPanelType.CustomSearch => L.T("GitHubPanel_QueryRequired"),
                _ => L.T("GitHubPanel_NothingSelected")
            };
    }

    /// <summary>Reduces a pasted repository to its "owner/name" address: strips a URL's host and
    /// slashes and a trailing ".git".</summary>
    internal static string NormalizeRepository(string text)
    {
        var value = text.Trim();

        // A pasted http(s) URL keeps only its path.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http")
        {
            value = uri.AbsolutePath;
        }

        var parts = value.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
        {
            var name = parts[1];
            if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            {
                name = name[..^4];
            }
            return parts[0] + "/" + name;
        }

        // Fewer than two segments are returned as they are, so the validation in Write reports
        // them.
        return value;
    }
}
