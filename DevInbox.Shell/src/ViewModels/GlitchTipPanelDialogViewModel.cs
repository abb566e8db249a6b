/*
 * Edits one GlitchTip panel's filters, copying the panel settings into observable fields when
 * constructed. The project list starts as the saved projects, all selected, and is then replaced
 * by an unawaited server load that keeps those selections. Write validates the fields and copies
 * them onto a target settings object. Apply targets the bound panel, while Test writes into a
 * throwaway probe, so the panel is untouched until Apply. IsBusy disables the Test command while a
 * count request runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>
/// Backs the GlitchTip panel dialog. Tries the server for projects — falling back to
/// <see cref="GlitchTipPanelSettings.Projects"/> when unreachable — then writes the chosen filters back into
/// the panel settings.
/// </summary>
public sealed partial class GlitchTipPanelDialogViewModel : ObservableObject
{
    private readonly GlitchTipPanelSettings _panel;
    private readonly IGlitchTipConnector _connector;
    private readonly string _connectionId;

    public GlitchTipPanelDialogViewModel(GlitchTipPanelSettings panel, IGlitchTipConnector connector,
        string connectionId, bool isNew)
    {
        ArgumentNullException.ThrowIfNull(panel);
        _panel = panel;
        _connector = connector;
        _connectionId = connectionId;
        IsNew = isNew;

        name = panel.Name;
        unresolvedOnly = panel.UnresolvedOnly;
        search = panel.Search;
        environment = panel.Environment;
        // Numbers are held as text so the fields can be edited freely; Write parses them back with
        // the same culture.
        refreshMinutes = panel.RefreshMinutes.ToString(System.Globalization.CultureInfo.CurrentCulture);
        maxItems = panel.MaxItems.ToString(System.Globalization.CultureInfo.CurrentCulture);
        flashTaskbar = panel.FlashTaskbar;

        foreach (var project in panel.Projects)
            Projects.Add(new SelectableProject { Id = project.Id, Name = project.Name, IsSelected = true });

        // The result is discarded, but the await inside LoadProjectsAsync is wrapped in a try, so
        // connector failures only end up in ProjectsStatus.
        _ = LoadProjectsAsync();
    }

    public bool IsNew { get; }

    public string Heading => IsNew ? L.T("GlitchTipPanel_TitleNew") : L.T("GlitchTipPanel_TitleEdit");

    public ObservableCollection<SelectableProject> Projects { get; } = [];

    [ObservableProperty] private string name;
    [ObservableProperty] private string? projectsStatus;
    [ObservableProperty] private bool unresolvedOnly;
    [ObservableProperty] private string search;
    [ObservableProperty] private string environment;
    [ObservableProperty] private string refreshMinutes;
    [ObservableProperty] private string maxItems;
    [ObservableProperty] private bool flashTaskbar;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(TestCommand))] private bool isBusy;
    [ObservableProperty] private string? message;

    private async Task LoadProjectsAsync()
    {
        ProjectsStatus = L.T("GlitchTipPanel_LoadingProjects");
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the bound Projects
            // collection is rebuilt there.
            var remote = await _connector.GetProjectsAsync(_connectionId).ConfigureAwait(true);

            // Previously chosen projects the server did not return are kept at the end of the list.
            var selected = Projects.Where(p => p.IsSelected).Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
            Projects.Clear();
            // Remove returns true once per id, which marks matching server projects as selected
            // and leaves only unmatched ids in the set. Example: saved A and B, server returns B
            // and C, giving B selected, C unselected, then A re-added below as selected.
            foreach (var project in (remote ?? []).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
                Projects.Add(new SelectableProject { Id = project.Id, Name = project.Name, IsSelected = selected.Remove(project.Id) });
            foreach (var kept in _panel.Projects.Where(p => selected.Contains(p.Id)))
                Projects.Add(new SelectableProject { Id = kept.Id, Name = kept.Name, IsSelected = true });

            ProjectsStatus = L.T("GlitchTipPanel_ProjectsHint");
        }
        catch (Exception ex)
        {
            ProjectsStatus = L.F("GlitchTipPanel_ProjectsFailed", ex.Message);
        }
    }

    private bool CanTest() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task Test()
    {
        var probe = new GlitchTipPanelSettings();
        // Write runs the same validation as Apply, so an invalid field stops the test before any
        // request.
        var problem = Write(probe);
        if (problem is not null)
        {
            Message = problem;
            return;
        }

        IsBusy = true;
        Message = L.T("Jira_Testing");
        try
        {
            // The count is taken for the address of the first source built from the probe
            // settings.
            var count = await _connector.CountAsync(_connectionId, probe.Sources()[0].Address).ConfigureAwait(true);
            // A count of 100 or more uses the separate "many" message.
            Message = L.F(count >= 100 ? "GlitchTipPanel_TestResultMany" : "GlitchTipPanel_TestResult", count);
        }
        catch (Exception ex)
        {
            Message = "✖ " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Validates the dialog inputs and writes them back into the bound settings.</summary>
    public string? Apply() => Write(_panel);

    private string? Write(GlitchTipPanelSettings target)
    {
        if (string.IsNullOrWhiteSpace(Name))
            return L.T("FeedPanel_NameRequired");
        // The refresh interval must parse in the current culture and be at least 1 minute.
        if (!int.TryParse(RefreshMinutes, System.Globalization.CultureInfo.CurrentCulture, out var refresh) || refresh < 1)
            return L.F("FeedPanel_RefreshInvalid", 1);
        // The item limit must lie between 10 and 1000 inclusive, so "5" or "2000" is rejected.
        if (!int.TryParse(MaxItems, System.Globalization.CultureInfo.CurrentCulture, out var max) || max < 10 || max > 1000)
            return L.T("JiraPanel_MaxItemsInvalid");

        // All checks finish before the first assignment, so a rejected input leaves the target
        // unchanged.
        target.Name = Name.Trim();
        // Only ticked projects are stored; with none ticked the list is empty.
        target.Projects = Projects.Where(p => p.IsSelected)
            .Select(p => new GlitchTipProjectRef { Id = p.Id, Name = p.Name }).ToList();
        target.UnresolvedOnly = UnresolvedOnly;
        target.Search = Search.Trim();
        target.Environment = Environment.Trim();
        target.RefreshMinutes = refresh;
        target.MaxItems = max;
        target.FlashTaskbar = FlashTaskbar;
        return null;
    }
}
