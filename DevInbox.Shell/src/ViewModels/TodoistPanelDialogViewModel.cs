using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DevInbox.Shell.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Core.Abstractions;
using DevInbox.Providers.Todoist;
using DevInbox.Providers.Todoist.Models;
using DevInbox.Shell.Settings;

/// <summary>
/// Backs the Todoist panel dialog: inline project multi-select, testable
/// before confirming.
/// </summary>
public sealed partial class TodoistPanelDialogViewModel : ObservableObject
{
    /// <summary>
    /// This object is both the source of the starting values and the target of Apply, so edits stay
    /// in the properties until Apply succeeds.
    /// </summary>
    private readonly TodoistPanelSettings _panelSettings;
    private readonly Func<string, TodoistApiClient> _apiClientFactory;
    private readonly ICredentialStore _credentials;
    private readonly TodoistSettings _todoistSettings;

    public TodoistPanelDialogViewModel(
        TodoistPanelSettings panelSettings,
        Func<string, TodoistApiClient> apiClientFactory,
        ICredentialStore credentials,
        TodoistSettings todoistSettings)
    {
        ArgumentNullException.ThrowIfNull(panelSettings);
        _panelSettings = panelSettings;
        _apiClientFactory = apiClientFactory;
        _credentials = credentials;
        _todoistSettings = todoistSettings;

        _name = panelSettings.Name;
        _refreshMinutes = panelSettings.RefreshMinutes;
        _maxItems = panelSettings.MaxItems;
        _flashTaskbar = panelSettings.FlashTaskbar;
        _projects = new ObservableCollection<SelectableProject>();
        // An empty Id marks a panel that has not been saved yet, which picks the "new" heading
        // over the "edit" one.
        _heading = panelSettings.Id.Length == 0 ? Infrastructure.L.T("TodoistPanel_NewPanel") : Infrastructure.L.T("TodoistPanel_EditPanel");
        
        // This call is fire-and-forget, so the constructor returns before any projects arrive.
        // Until the load finishes, Test and Apply both report that no project is selected.
        _ = LoadProjectsAsync();
    }

    [ObservableProperty]
    private string _heading;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private int _refreshMinutes;

    [ObservableProperty]
    private int _maxItems;

    [ObservableProperty]
    private bool _flashTaskbar;

    /// <summary>
    /// Setting this flag re-evaluates TestCommand's CanExecute, so a second test cannot start while
    /// one is running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestCommand))]
    private bool _isTesting;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private ObservableCollection<SelectableProject> _projects;

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task TestAsync()
    {
        IsTesting = true;
        Message = null;
        try
        {
            // The ticked rows are read live, so unsaved checkbox changes are what get tested.
            List<string> ids = Projects.Where(p => p.IsSelected).Select(p => p.Id).ToList();
            if (ids.Count == 0)
            {
                Message = "❌ " + Infrastructure.L.T("TodoistPanel_SelectProjects");
                return;
            }

            string? token = _credentials.GetPassword(_todoistSettings.CredentialManagerKey!);
            if (token is null)
            {
                Message = "❌ " + Infrastructure.L.T("Todoist_TokenEmpty");
                return;
            }

            // A new client is built from the token for each test, and CancellationToken.None means
            // the request cannot be cancelled.
            IReadOnlyList<TodoistTask> tasks =
                await _apiClientFactory(token).GetTasksAsync(ids, CancellationToken.None);
            Message = $"✓ {Infrastructure.L.T("Todoist_TasksFound")}: {tasks.Count} tasks";
        }
        catch (Exception ex)
        {
            // Failures from the factory or the API end up in Message instead of escaping the async
            // command.
            Message = "❌ " + (ex.Message ?? "Unknown error");
        }
        finally
        {
            // The finally block clears the flag even on the early returns, so the Test button is
            // enabled again.
            IsTesting = false;
        }
    }

    private bool CanTest() => !IsTesting;

    private async Task LoadProjectsAsync()
    {
        try
        {
            string? token = _credentials.GetPassword(_todoistSettings.CredentialManagerKey!);
            if (token is null)
            {
                return;
            }

            // GetProjectsAsync gives an empty list on any failure, so the token is checked first.
            var client = _apiClientFactory(token);
            // TestConnectionAsync yields an error text or null, and the property pattern matches
            // only a non-null text.
            if (await client.TestConnectionAsync(CancellationToken.None) is { } error)
            {
                Message = "❌ " + error;
                return;
            }

            IReadOnlyList<TodoistProject> allProjects =
                await client.GetProjectsAsync(CancellationToken.None);

            // Saved ids are kept only if the API returns them. For example, with saved {"a","x"}
            // and projects a and b, only a is ticked, and Apply then saves ["a"].
            HashSet<string> selectedIds = _panelSettings.ProjectIds.ToHashSet();
            foreach (SelectableProject p in allProjects
                .OrderBy(p => p.Name)
                .Select(p => new SelectableProject
                {
                    Id = p.Id,
                    Name = p.Name,
                    IsSelected = selectedIds.Contains(p.Id),
                })
                .ToList())
            {
                Projects.Add(p);
            }
        }
        catch (Exception ex)
        {
            // The list stays empty, so the message tells why Apply asks for projects.
            Message = "❌ " + (ex.Message ?? "Unknown error");
        }
    }

    /// <summary>Validates the dialog; returns an error message or null on success.</summary>
    public string? Apply()
    {
        if (Name.Length == 0)
        {
            return Infrastructure.L.T("FeedPanel_NameRequired");
        }

        List<string> selected = Projects.Where(p => p.IsSelected).Select(p => p.Id).ToList();
        if (selected.Count == 0)
        {
            return Infrastructure.L.T("TodoistPanel_SelectProjects");
        }

        // RefreshMinutes is already an int, so the parse always succeeds and only the lower bound
        // of 1 rejects a value such as 0.
        if (!int.TryParse(RefreshMinutes.ToString(), out int refresh) || refresh < 1)
        {
            return Infrastructure.L.F("FeedPanel_RefreshInvalid", 1);
        }

        if (!int.TryParse(MaxItems.ToString(), out int max) || max < 1)
        {
            return Infrastructure.L.T("FeedPanel_MaxItemsInvalid");
        }

        // These writes happen only after every check has passed, so a failed Apply leaves the
        // settings untouched.
        _panelSettings.Name = Name;
        _panelSettings.ProjectIds = selected;
        _panelSettings.RefreshMinutes = refresh;
        _panelSettings.MaxItems = max;
        _panelSettings.FlashTaskbar = FlashTaskbar;
        return null;
    }
}
