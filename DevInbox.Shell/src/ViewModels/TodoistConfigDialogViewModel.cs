using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Core.Abstractions;
using DevInbox.Providers.Todoist;
using DevInbox.Providers.Todoist.Models;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

public sealed partial class TodoistConfigDialogViewModel : ObservableObject
{
    /// <summary>
    /// The settings object being edited; only Apply writes to it, so cancelling the dialog leaves
    /// it unchanged.
    /// </summary>
    private readonly TodoistPanelSettings _panelSettings;
    /// <summary>
    /// Builds a client for a given token, so each operation can use either the typed token or the
    /// stored one.
    /// </summary>
    private readonly Func<string, TodoistApiClient> _apiClientFactory;
    private readonly ICredentialStore _credentials;
    private readonly TodoistSettings _todoistSettings;

    public TodoistConfigDialogViewModel(
        TodoistPanelSettings panelSettings,
        Func<string, TodoistApiClient> apiClientFactory,
        ICredentialStore credentials,
        TodoistSettings todoistSettings,
        bool isNew)
    {
        ArgumentNullException.ThrowIfNull(panelSettings);
        ArgumentNullException.ThrowIfNull(todoistSettings);
        _panelSettings = panelSettings;
        _apiClientFactory = apiClientFactory;
        _credentials = credentials;
        _todoistSettings = todoistSettings;

        // Editable fields start from the saved panel values, and Apply copies them back.
        _name = panelSettings.Name;
        _refreshMinutes = panelSettings.RefreshMinutes;
        _maxItems = panelSettings.MaxItems;
        _flashTaskbar = panelSettings.FlashTaskbar;

        _projects = new ObservableCollection<SelectableProject>();
        _filters = new ObservableCollection<SelectableProject>();

        // A panel that has not been saved yet shows the "new panel" heading instead of the "edit
        // panel" heading.
        _heading = isNew
            ? L.T("TodoistPanel_NewPanel")
            : L.T("TodoistPanel_EditPanel");

        // A stored token lets the lists load at once without the user typing it again.
        var storedToken = credentials.GetPassword(todoistSettings.CredentialManagerKey);
        HasStoredToken = storedToken is not null;

        if (HasStoredToken)
        {
            ProjectsStatus = L.T("Todoist_LoadingProjects");
            FiltersStatus = L.T("Todoist_LoadingFilters");
            // The load is not awaited, so the constructor returns while it runs; it catches its
            // own exceptions and shows them in the two status texts.
            _ = LoadProjectsAndFiltersAsync(storedToken!);
        }
        else
        {
            ProjectsStatus = L.T("Todoist_PleaseEnterToken");
            FiltersStatus = L.T("Todoist_PleaseEnterToken");
        }
    }

    [ObservableProperty]
    private string _heading;

    [ObservableProperty]
    private string _token = string.Empty;

    [ObservableProperty]
    private string? _connectionStatus;

    [ObservableProperty]
    private bool _hasStoredToken;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    private bool _isTesting;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string? _projectsStatus;

    [ObservableProperty]
    private int _refreshMinutes;

    [ObservableProperty]
    private int _maxItems;

    [ObservableProperty]
    private bool _flashTaskbar;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestCommand))]
    private bool _isTestingProjects;

    [ObservableProperty]
    private string? _testMessage;

    [ObservableProperty]
    private ObservableCollection<SelectableProject> _projects;

    [ObservableProperty]
    private string? _filtersStatus;

    [ObservableProperty]
    private ObservableCollection<SelectableProject> _filters;

    /// <summary>
    /// Checks the typed token, reports how many projects it can see, then fills both lists using
    /// that token, keeping any selection saved in the panel.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestConnection))]
    private async Task TestConnection()
    {
        if (Token.Length == 0)
        {
            ConnectionStatus = "❌ " + L.T("Todoist_TokenEmpty");
            return;
        }

        IsTesting = true;
        // Clearing the old result means a stale message is never shown while a new test is
        // running.
        ConnectionStatus = null;

        try
        {
            var client = _apiClientFactory(Token);
            // GetProjectsAsync gives an empty list on any failure, so the token is checked first.
            if (await client.TestConnectionAsync(CancellationToken.None) is { } error)
            {
                throw new InvalidOperationException(error);
            }

            var projects = await client.GetProjectsAsync();
            // Example: three projects give "✓ <Connected>: 3 projects", and one project gives "1
            // project".
            ConnectionStatus = $"✓ {L.T("Todoist_Connected")}: {projects.Count} {(projects.Count == 1 ? "project" : "projects")}";

            await LoadProjectsAndFiltersAsync(Token);
        }
        catch (Exception ex)
        {
            // Clearing both lists removes any selection loaded with an earlier token.
            ConnectionStatus = "❌ " + (ex.Message ?? "Unknown error");
            ProjectsStatus = L.T("Todoist_ConnectionFailed");
            FiltersStatus = L.T("Todoist_ConnectionFailed");
            Projects.Clear();
            Filters.Clear();
            // Clearing the lists empties them, so the Test command may need to become disabled.
            TestCommand.NotifyCanExecuteChanged();
        }
        finally
        {
            IsTesting = false;
        }
    }

    private bool CanTestConnection() => !IsTesting;

    /// <summary>
    /// Counts the tasks the selected projects and filters return, without saving anything.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task Test()
    {
        IsTestingProjects = true;
        TestMessage = null;

        try
        {
            var selectedIds = Projects.Where(p => p.IsSelected).Select(p => p.Id).ToList();
            var selectedFilterIds = Filters.Where(f => f.IsSelected).Select(f => f.Id).ToList();

            if (selectedIds.Count == 0 && selectedFilterIds.Count == 0)
            {
                TestMessage = "❌ " + L.T("TodoistPanel_SelectProjectsOrFilters");
                return;
            }

            // An empty token box falls back to the token saved in the credential store.
            var token = Token.Length > 0 ? Token : _credentials.GetPassword(_todoistSettings.CredentialManagerKey);
            if (token is null)
            {
                TestMessage = "❌ " + L.T("Todoist_TokenEmpty");
                return;
            }

            var client = _apiClientFactory(token);
            var totalTasks = 0;

            if (selectedIds.Count > 0)
            {
                // All selected projects are fetched in one call.
                var tasks = await client.GetTasksAsync(selectedIds);
                totalTasks += tasks.Count;
            }

            if (selectedFilterIds.Count > 0)
            {
                // Only filter ids are kept in the list, so the full filters are fetched again to
                // get each query.
                var allFilters = await client.GetFiltersAsync();
                var selectedFilters = allFilters.Where(f => selectedFilterIds.Contains(f.Id)).ToList();

                foreach (var filter in selectedFilters)
                {
                    // A filter with no query is skipped and adds nothing to the count.
                    if (!string.IsNullOrEmpty(filter.Query))
                    {
                        var tasks = await client.GetTasksByFilterAsync(filter.Query, filter.Name);
                        totalTasks += tasks.Count;
                    }
                }
            }

            // The total is a plain sum of the counts from each call; for example, 4 project tasks
            // and 2 filter tasks show 6.
            TestMessage = $"✓ {L.T("Todoist_TasksFound")}: {totalTasks} tasks";
        }
        catch (Exception ex)
        {
            TestMessage = "❌ " + (ex.Message ?? "Unknown error");
        }
        finally
        {
            IsTestingProjects = false;
        }
    }

    /// <summary>
    /// Testing needs at least one loaded project or filter, and is blocked while a test is already
    /// running.
    /// </summary>
    private bool CanTest() => !IsTestingProjects && (Projects.Count > 0 || Filters.Count > 0);

    /// <summary>
    /// Fetches projects and filters with the given token and rebuilds both lists sorted by name.
    /// Items whose ids are already saved in the panel settings start selected.
    /// </summary>
    private async Task LoadProjectsAndFiltersAsync(string token)
    {
        try
        {
            var client = _apiClientFactory(token);
            var apiProjects = await client.GetProjectsAsync();
            var apiFilters = await client.GetFiltersAsync();

            // An empty project list does not stop filter loading; the filter part below still
            // runs.
            if (apiProjects.Count == 0)
            {
                ProjectsStatus = L.T("Todoist_NoProjects");
                Projects.Clear();
            }
            else
            {
                // Example: saved ids {a, c} and API projects b and a give the list a (selected), b
                // (not selected).
                var selectedIds = _panelSettings.ProjectIds.ToHashSet();
                var sortedProjects = apiProjects
                    .OrderBy(p => p.Name)
                    .Select(p => new SelectableProject
                    {
                        Id = p.Id,
                        Name = p.Name,
                        IsSelected = selectedIds.Contains(p.Id),
                    })
                    .ToList();

                // The collection is cleared and refilled rather than replaced, so views bound to
                // it keep the same instance.
                Projects.Clear();
                foreach (var project in sortedProjects)
                {
                    Projects.Add(project);
                }

                ProjectsStatus = $"{apiProjects.Count} projects available";
            }

            if (apiFilters.Count == 0)
            {
                FiltersStatus = L.T("Todoist_NoFilters");
                Filters.Clear();
                // Returning here still runs the finally block, so the command state is refreshed.
                return;
            }

            var selectedFilterIds = _panelSettings.FilterIds.ToHashSet();
            var sortedFilters = apiFilters
                .OrderBy(f => f.Name)
                .Select(f => new SelectableProject
                {
                    Id = f.Id,
                    Name = f.Name,
                    IsSelected = selectedFilterIds.Contains(f.Id),
                })
                .ToList();

            Filters.Clear();
            foreach (var filter in sortedFilters)
            {
                Filters.Add(filter);
            }

            FiltersStatus = $"{apiFilters.Count} filters available";
        }
        catch (Exception ex)
        {
            // Any failure in either request clears both lists, so projects are not shown without
            // the matching filters.
            ProjectsStatus = "❌ " + (ex.Message ?? "Error loading projects");
            FiltersStatus = "❌ " + (ex.Message ?? "Error loading filters");
            Projects.Clear();
            Filters.Clear();
        }
        finally
        {
            // CanTest reads the list counts, which change here.
            TestCommand.NotifyCanExecuteChanged();
        }
    }

    private async Task LoadProjectsAsync(string token)
    {
        await LoadProjectsAndFiltersAsync(token);
    }

    /// <summary>
    /// Returns a localized error message when a check fails, or null when the settings were saved.
    /// </summary>
    public string? Apply()
    {
        // With no typed token, a stored token is enough; only when both are missing is the dialog
        // rejected.
        if (Token.Length == 0)
        {
            if (_credentials.GetPassword(_todoistSettings.CredentialManagerKey) is null)
            {
                return L.T("Todoist_TokenEmpty");
            }
        }
        else
        {
            _todoistSettings.Enabled = true;
            // The token is saved and the provider enabled before the later checks run, so this
            // stays saved even if Apply then returns an error.
            _credentials.SetPassword(_todoistSettings.CredentialManagerKey, "user", Token);
        }

        if (Name.Length == 0)
        {
            return L.T("FeedPanel_NameRequired");
        }

        var selectedProjectIds = Projects.Where(p => p.IsSelected).Select(p => p.Id).ToList();
        var selectedFilterIds = Filters.Where(f => f.IsSelected).Select(f => f.Id).ToList();

        // A panel must show at least one project or filter.
        if (selectedProjectIds.Count == 0 && selectedFilterIds.Count == 0)
        {
            return L.T("TodoistPanel_SelectProjectsOrFilters");
        }

        // Rejects a refresh interval below one minute.
        if (!int.TryParse(RefreshMinutes.ToString(), out var refreshMinutes) || refreshMinutes < 1)
        {
            return L.F("FeedPanel_RefreshInvalid", 1);
        }

        if (!int.TryParse(MaxItems.ToString(), out var maxItems) || maxItems < 1)
        {
            return L.T("FeedPanel_MaxItemsInvalid");
        }

        // Panel settings are written only after every check has passed, so a failed Apply leaves
        // them as they were.
        _panelSettings.Name = Name;
        _panelSettings.ProjectIds = selectedProjectIds;
        _panelSettings.FilterIds = selectedFilterIds;
        _panelSettings.RefreshMinutes = refreshMinutes;
        _panelSettings.MaxItems = maxItems;
        _panelSettings.FlashTaskbar = FlashTaskbar;

        return null;
    }
}
