using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;
using SourceChangedEventArgs = DevInbox.Core.Abstractions.SourceChangedEventArgs;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DevInbox.Shell.ViewModels;

/// <summary>Root view model of the window.</summary>
public sealed partial class MainViewModel : ObservableObject, IPanelHost, IDetailHost, IModuleHost, IDisposable
{
    private readonly ISettingsService _settings;
    private readonly IReadOnlyList<ISourceModule> _modules;
    private readonly IProviderRegistry _providers;
    private readonly ISeenItemTracker _tracker;
    private readonly TimeProvider _time;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger _logger;
    private readonly IDialogService _dialogs;
    private readonly IBrowserLauncher _browser;
    private readonly IFileLauncher _files;
    private readonly TempFileManager _temp;
    private readonly AppOptions _options;
    private readonly ICredentialStore _credentials;
    private readonly TimeTracker _timeTracker;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle))]
    private int _totalNewCount;
    [ObservableProperty] private object? _activeContent;
    [ObservableProperty] private string _lastRefreshText = string.Empty;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isSearchOpen;
    [ObservableProperty] private ItemRowViewModel? _selectedSearchResult;

    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(400);
    private CancellationTokenSource? _searchCts;

    /// <summary>All existing panels.</summary>
    public ObservableCollection<PanelViewModel> Panels { get; } = [];

    /// <summary>The panels and the today view as dock items, the today view first.</summary>
    public ObservableCollection<object> DockItems { get; } = [];

    /// <summary>All open detail views.</summary>
    public ObservableCollection<DetailViewModel> Documents { get; } = [];

    /// <summary>Results of the global search across all panels.</summary>
    public ObservableCollection<ItemRowViewModel> SearchResults { get; } = [];

    /// <summary>The pseudo panel showing all new or changed entries of all panels.</summary>
    public TodayViewModel Today { get; }

    /// <summary>Asks the window to flash in the taskbar.</summary>
    public event EventHandler? FlashRequested;

    /// <summary>A detail document was opened — the hidden window should show itself.</summary>
    public event EventHandler<DetailViewModel>? DocumentOpened;

    /// <summary>The running time booking and the balance sheet.</summary>
    public TimeTracker TimeTracker => _timeTracker;

    /// <summary>
    /// Rows are keyed by identity, so two distinct row objects for the same item never collapse
    /// into one key. This maps remote-only hits to the panel they were found through, and it is
    /// cleared on every change of the search text.
    /// </summary>
    private readonly Dictionary<ItemRowViewModel, PanelViewModel> _remoteResults =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>Constructs the view model with all services.</summary>
    public MainViewModel(ISettingsService settings, IEnumerable<ISourceModule> modules,
        IProviderRegistry providers, ISeenItemTracker tracker, TimeProvider time,
        ILoggerFactory loggers, IDialogService dialogs, IBrowserLauncher browser, IFileLauncher files,
        TempFileManager temp, IOptions<AppOptions> options, ICredentialStore credentials,
        TimeTracker timeTracker)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(loggers);
        ArgumentNullException.ThrowIfNull(modules);

        _settings = settings;
        _modules = [..modules];
        _providers = providers;
        _tracker = tracker;
        _time = time;
        _loggers = loggers;
        _logger = loggers.CreateLogger<MainViewModel>();
        _dialogs = dialogs;
        _browser = browser;
        _files = files;
        _temp = temp;
        _options = options.Value;
        _credentials = credentials;
        _timeTracker = timeTracker;

        Today = new TodayViewModel(Panels, time, () => Highlight);
        DockItems.Add(Today);
        // Every change of Panels rebuilds the dock list from Today followed by all panels, so
        // Today stays first.
        Panels.CollectionChanged += (_, _) =>
            CollectionMerge.MergeInto(DockItems, [Today, .. Panels]);
    }

    /// <summary>Whether the demo mode with fake data is active.</summary>
    public bool IsDemo => _settings.IsDemo;

    /// <summary>The highlight settings.</summary>
    public HighlightSettings Highlight => _settings.Current.Highlight;

    /// <summary>The name of the selected theme.</summary>
    public string Theme => _settings.Current.Theme;

    /// <summary>The window title, including the demo mode and the total count.</summary>
    public string WindowTitle
    {
        get
        {
            var title = IsDemo ? L.T("App_TitleDemo") : L.T("App_Title");
            return TotalNewCount > 0
                ? $"({TotalNewCount.ToString(System.Globalization.CultureInfo.CurrentCulture)}) {title}"
                : title;
        }
    }

    /// <summary>Whether the welcome screen shows — as long as there is no panel.</summary>
    public bool IsWelcomeVisible => Panels.Count == 0;

    /// <summary>Builds all panels according to the settings and starts them.</summary>
    public void Initialize()
    {
        // Unused connections are removed before Apply, so no providers are built for them. The
        // handlers are hooked up before the first SyncPanels.
        RemoveConnectionsWithoutPanels();
        _providers.Apply(_settings.Current);
        _providers.SourcesChanged += OnSourcesChanged;
        _timeTracker.Changed += OnTimeTrackerChanged;
        SyncPanels();
    }

    /// <summary>Synchronises the panels with the settings — new panels are added, removed ones closed.</summary>
    public void SyncPanels()
    {
        var definitions = PanelCatalog.Build(_modules, _settings.Current, IsDemo);

        // A panel is dropped when its definition is gone or its provider no longer resolves to the
        // same instance, for example after Apply replaced it. The loop below then recreates that
        // panel with the new provider. ToList is needed because Panels changes inside the loop.
        foreach (var panel in Panels.Where(p => definitions.All(d => d.Id != p.Id) ||
            !ReferenceEquals(p.Provider, _providers.Resolve(p.Definition))).ToList())
        {
            // Documents are closed before the panel is disposed, so no detail view outlives its
            // panel.
            CloseDocumentsOf(panel);
            panel.Dispose();
            Panels.Remove(panel);
        }

        foreach (var definition in definitions)
        {
            var existing = Panels.FirstOrDefault(p => p.Id == definition.Id);
            if (existing is not null)
            {
                // An existing panel is updated in place and keeps its rows and state.
                existing.UpdateDefinition(definition);
                continue;
            }

            var provider = _providers.Resolve(definition);
            // Without a registered provider the definition is skipped, so no panel exists for it.
            if (provider is null)
            {
                _logger.LogWarning("No provider {ProviderId} registered for panel {PanelId}",
                    definition.ProviderId, definition.Id);
                continue;
            }

            var panel = new PanelViewModel(definition, provider, _tracker, this, _time,
                _loggers.CreateLogger("Panel." + definition.Id),
                PanelCatalog.FilterTabsFor(_modules, _settings.Current, definition.Id));
            Panels.Add(panel);
            panel.Start();
        }

        // IsWelcomeVisible is computed and raises no notification on its own.
        OnPropertyChanged(nameof(IsWelcomeVisible));
        UpdateTotals();
    }

    private void OnSourcesChanged(object? sender, SourceChangedEventArgs e)
    {
        // Both events may arrive off the UI thread, while Panels is bound to the UI.
        RunOnUi(() =>
        {
            // A null PanelId refreshes every panel of that provider.
            foreach (var panel in Panels.Where(p => ReferenceEquals(p.Provider, sender) &&
                (e.PanelId is null || e.PanelId == p.Id)))
            {
                panel.RequestRefresh();
            }
        });
    }

    private void OnTimeTrackerChanged(object? sender, EventArgs e)
    {
        RunOnUi(() =>
        {
            foreach (var panel in Panels)
                panel.RefreshTimers();
        });
    }

    /// <summary>Books the running time — and all saved ones — as working hours.</summary>
    [RelayCommand]
    public void BookTime()
    {
        // The running entry is only described in a note. WorklogRows lists only stopped entries,
        // so a running booking is never booked here.
        var running = _timeTracker.Running;
        var runningNote = running is null
            ? null
            : L.F("Worklog_RunningNote", running.ItemId,
                TimeTracker.Format(running.Duration(_timeTracker.Now), false));

        _dialogs.BookTime(new WorklogDialogViewModel(WorklogRows(), BookWorklogAsync,
            row => _timeTracker.Remove(row.EntryIds), SaveWorklog, runningNote));
    }

    /// <summary>The saved, not yet booked worklog as one row per booking.</summary>
    internal IReadOnlyList<WorklogRowViewModel> WorklogRows() =>
        [.._timeTracker.Stopped.Select(e => new WorklogRowViewModel(e.ProviderId, e.AccountId, e.ItemId,
            TitleOf(e), AccountLabelOf(e), e.Start.ToLocalTime(), e.Duration(_timeTracker.Now), [e.Id], e.Comment))];

    /// <summary>Shows the aggregated time statistics.</summary>
    public void ShowTimeStats()
    {
        _dialogs.ShowTimeStats(TimeStats());
    }

    /// <summary>The time statistics — the running time counts to the running day.</summary>
    internal TimeStatsViewModel TimeStats()
    {
        var running = _timeTracker.Running;
        // The running entry counts in the statistics but stays out of the worklog rows.
        var entries = running is null
            ? _timeTracker.Stopped
            : [.._timeTracker.Stopped, running];

        return new TimeStatsViewModel(entries, _timeTracker.Now, TitleOf, AccountLabelOf);
    }

    /// <summary>
    /// The first module that knows the account supplies the label; the result is null when none
    /// does.
    /// </summary>
    private string? AccountLabelOf(TimeEntry entry) => _modules
        .Select(m => m.AccountLabel(_settings.Current, entry.ProviderId, entry.AccountId))
        .FirstOrDefault(label => label is not null);

    /// <summary>Saves comment and moved booking date of booked entries — the total stays.</summary>
    internal void SaveWorklog(WorklogRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Every entry of the row gets the row's start and the same duration.
        foreach (var id in row.EntryIds)
            _timeTracker.Update(id, row.Started, row.Started + row.Duration, row.Comment);
    }

    /// <summary>Books one row — chosen or edited in the time-booking dialog — as working hours of that item.</summary>
    /// <exception cref="InvalidOperationException">When the account of the working hours cannot be reached any more.</exception>
    internal async Task BookWorklogAsync(WorklogRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // A missing provider, or one that cannot take worklogs, raises the localized error. The
        // entries then stay saved.
        var provider = _providers.Find(row.ProviderId, row.AccountId) as IWorklogSource
            ?? throw new InvalidOperationException(L.T("Worklog_NoConnection"));

        // Entries are removed only after the booking succeeds; a failed booking leaves them in
        // place. The booking is not cancellable.
        await provider.AddWorklogAsync(row.ItemId, row.Started, row.Duration, row.Comment, CancellationToken.None);
        _timeTracker.Remove(row.EntryIds);
    }

    private string TitleOf(TimeEntry entry)
    {
        // The title of the currently shown row wins. When the item is no longer shown, the stored
        // title is used.
        var row = Panels.Where(p => p.Definition.ProviderId == entry.ProviderId
                && p.Definition.AccountId == entry.AccountId)
            .SelectMany(p => p.AllRows)
            .FirstOrDefault(r => r.Id == entry.ItemId);

        return row?.Title ?? entry.Title;
    }

    /// <summary>Propagates the measured time to all panels.</summary>
    public void Tick(TimeSpan elapsed)
    {
        foreach (var panel in Panels)
            panel.Tick(elapsed, IsAppActive);

        Today.Tick(elapsed, IsAppActive);
    }

    /// <summary>Whether the application is active and has the input focus.</summary>
    public bool IsAppActive { get; set; } = true;

    [RelayCommand]
    private void ShowToday()
    {
        Today.IsVisible = true;
        ActiveContent = Today;
    }

    [RelayCommand]
    private void RefreshAll()
    {
        foreach (var panel in Panels)
            panel.RequestRefresh();
    }

    /// <summary>Opens the detail view of an entry.</summary>
    public void OpenItem(PanelViewModel panel, ItemRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(row);

        // There is at most one document per item and panel, where the panel is matched by
        // reference. Reopening the item only activates that document.
        var existing = Documents.FirstOrDefault(d => ReferenceEquals(d.Panel, panel) && d.Item.Id == row.Id);
        if (existing is not null)
        {
            ActiveContent = existing;
            // The event is raised for reused documents too, so a hidden window still shows itself.
            DocumentOpened?.Invoke(this, existing);
            return;
        }

        var detail = new DetailViewModel(panel, row, this, _browser, _temp,
            _loggers.CreateLogger<DetailViewModel>());
        Documents.Add(detail);
        ActiveContent = detail;
        DocumentOpened?.Invoke(this, detail);
        // Loading is not awaited; the document shows at once and fills in later.
        detail.LoadAsync();

        if (!row.IsRead)
            _ = MarkReadAfterDelayAsync(panel, row, detail);
    }

    private async Task MarkReadAfterDelayAsync(PanelViewModel panel, ItemRowViewModel row, DetailViewModel detail)
    {
        var delay = panel.Definition.MarkReadDelay;
        // A zero or negative delay marks the item read at once. The delay runs on the injected
        // TimeProvider.
        if (delay > TimeSpan.Zero)
        {
            await Task.Delay(delay, _time);
            if (!Documents.Contains(detail))
                return;   // Navigated away already.
        }

        await panel.SetReadAsync(row, true);
    }

    /// <summary>Opens the entry itself in the default browser or file manager.</summary>
    public void OpenInBrowser(PanelViewModel panel, ItemRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(row);

        // A URL takes precedence. A local path is used only for ILocalFileSource providers;
        // otherwise nothing opens.
        if (row.Item.Url is { } url)
            _browser.Open(url);
        else if (panel.Provider is ILocalFileSource local && local.GetLocalPath(row.Item) is { } path)
            OpenFile(path);
    }

    /// <summary>Called by a panel after new entries have been shown.</summary>
    public void OnNewItems(PanelViewModel panel, int count)
    {
        ArgumentNullException.ThrowIfNull(panel);

        // The window flashes only while the app is inactive and the panel opts in; the count plays
        // no part.
        if (!IsAppActive && panel.Definition.FlashTaskbar)
            FlashRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Called by a panel when its counts have changed.</summary>
    public void OnCountsChanged(PanelViewModel panel) => UpdateTotals();

    /// <summary>Called by a panel after an entry has been deleted.</summary>
    public void OnItemDeleted(PanelViewModel panel, ItemRowViewModel row)
    {
        // ToList is needed because Documents changes inside the loop.
        foreach (var open in Documents.Where(d => ReferenceEquals(d.Panel, panel) && d.Item.Id == row.Id).ToList())
        {
            Documents.Remove(open);
            open.Dispose();
        }
    }

    private void UpdateTotals()
    {
        // Setting TotalNewCount also notifies WindowTitle.
        TotalNewCount = Panels.Sum(p => p.NewCount);
        Today.Rebuild();

        // Max over nullable values yields null for an empty sequence. With no successful refresh
        // the text stays empty.
        var last = Panels.Select(p => p.LastSuccess).Where(t => t.HasValue).Max();
        LastRefreshText = last is { } time
            ? L.F("Header_LastRefresh", time.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture))
            : string.Empty;
    }

    #region Menu commands of panels and other dialogs

    /// <summary>Opens the configuration of a panel.</summary>
    public void EditPanel(PanelViewModel panel)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ModuleOf(panel)?.EditPanel(panel.Id, this);
    }

    /// <summary>Removes a panel after confirmation.</summary>
    public void RemovePanel(PanelViewModel panel)
    {
        ArgumentNullException.ThrowIfNull(panel);
        if (!_dialogs.Confirm(L.F("Panel_RemoveConfirm", panel.Name)))
            return;

        // The module changes the settings, the tracker forgets the panel's state, and
        // ApplySettings then closes the panel through SyncPanels.
        ModuleOf(panel)?.RemovePanel(panel.Id, this);
        _tracker.Forget(panel.Id);
        ApplySettings();
    }

    /// <summary>Edits one filter.</summary>
    public FilterTabSettings? EditFilterTab(PanelViewModel panel, FilterTabSettings tab)
    {
        ArgumentNullException.ThrowIfNull(panel);
        return _dialogs.EditFilterTab(panel.FilterSchema, panel.Definition.Sources, tab);
    }

    /// <summary>Stores the current filter tabs of a panel.</summary>
    public void SaveFilterTabs(PanelViewModel panel)
    {
        ArgumentNullException.ThrowIfNull(panel);

        // The list obtained here is cleared and refilled in place, and Save then writes the
        // settings.
        var tabs = PanelCatalog.FilterTabsFor(_modules, _settings.Current, panel.Id);
        tabs.Clear();
        tabs.AddRange(panel.ExportTabs());
        _settings.Save();
    }

    /// <summary>Closes a detail view.</summary>
    public void Close(DetailViewModel detail)
    {
        ArgumentNullException.ThrowIfNull(detail);
        Documents.Remove(detail);
        detail.Dispose();
    }
    #endregion

    #region IDetailHost

    /// <summary>Asks for confirmation.</summary>
    public bool Confirm(string message) => _dialogs.Confirm(message);

    /// <summary>Opens a local file after a protection check.</summary>
    public void OpenFile(string path)
    {
        // Only risky files need confirmation; other files open directly.
        if (TempFileManager.IsRisky(path) && !_dialogs.Confirm(L.F("Attachment_RiskyConfirm", Path.GetFileName(path))))
            return;

        _files.Open(path);
    }

    /// <summary>Shows a file in its folder.</summary>
    public void ShowInFolder(string path) => _files.ShowInFolder(path);
    #endregion

    [RelayCommand]
    private void CloseActiveDocument()
    {
        if (ActiveContent is DetailViewModel detail)
            Close(detail);
    }

    private void CloseDocumentsOf(PanelViewModel panel)
    {
        foreach (var detail in Documents.Where(d => ReferenceEquals(d.Panel, panel)).ToList())
        {
            Documents.Remove(detail);
            detail.Dispose();
        }
    }

    /// <summary>Adds a new panel.</summary>
    [RelayCommand(CanExecute = nameof(CanAddDataSource))]
    private void AddDataSource()
    {
        var result = _dialogs.PickDataSource(DataSourceChoices());
        if (result is not null)
            ModuleById(result.Key)?.Add(result.AccountId, this);
    }

    /// <summary>Opens the panel dialog of a source type.</summary>
    [RelayCommand(CanExecute = nameof(CanAddDataSource))]
    private void AddSource(string moduleId) => ModuleById(moduleId)?.Add(null, this);

    /// <summary>May a panel be added?</summary>
    public bool CanAddDataSource => !IsDemo;

    /// <summary>The types of which panels may be added, for example to build the extended menu.</summary>
    internal IReadOnlyList<DataSourceChoice> DataSourceChoices() =>
        [.._modules.Select(m => m.DataSource(_settings.Current)).OfType<DataSourceChoice>()];

    /// <summary>Opens the connection dialog of the panel's account.</summary>
    public void EditConnection(PanelViewModel panel)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ModuleOf(panel)?.EditConnection(panel.Id, this);
    }

    /// <summary>Forgets now unused connections immediately.</summary>
    internal void RemoveConnectionsWithoutPanels()
    {
        // Demo mode never touches connections.
        if (IsDemo)
            return;

        var removed = _modules.Sum(m => m.RemoveUnusedAccounts(this));
        if (removed > 0)
        {
            _logger.LogInformation("Removed {Count} connection(s) without panels", removed);
            // Settings are saved only when something was actually removed.
            _settings.Save();
        }
    }

    /// <summary>Deletes a secret from the store when no connection uses it any more.</summary>
    public void ForgetCredentialIfUnused(string key)
    {
        if (IsDemo || string.IsNullOrEmpty(key))
            return;

        // The secret is deleted only when no module lists the key in the current settings. The
        // connection must therefore already be gone from the settings.
        if (!_modules.Any(m => m.CredentialKeys(_settings.Current).Contains(key)))
            _credentials.Delete(key);
    }

    /// <summary>Opens the general settings dialog and applies the result.</summary>
    [RelayCommand]
    private void OpenSettings()
    {
        // A clone is edited so that cancelling leaves the live settings untouched. Only the four
        // fields below are copied back.
        var edited = SettingsService.Clone(_settings.Current);
        if (!_dialogs.EditSettings(edited))
            return;

        _settings.Current.Theme = edited.Theme;
        _settings.Current.Highlight = edited.Highlight;
        _settings.Current.StartMinimized = edited.StartMinimized;
        _settings.Current.Language = edited.Language;
        _settings.Save();
        // Only Theme and Highlight raise notifications; StartMinimized and Language do not.
        OnPropertyChanged(nameof(Theme));
        OnPropertyChanged(nameof(Highlight));
    }

    /// <summary>Shows the about dialog.</summary>
    [RelayCommand]
    private void ShowAbout() => _dialogs.ShowAbout();

    /// <summary>The commands of all source modules — for the extended menu and the tray icon.</summary>
    public IReadOnlyList<ModuleMenuItem> ModuleMenuItems =>
        _moduleMenuItems ??= [.. _modules.SelectMany(m => m.Commands)
            .Select(c => new ModuleMenuItem(c.Header,
                new RelayCommand(() => c.Execute(this), () => c.AvailableInDemo || !IsDemo)))];

    private IReadOnlyList<ModuleMenuItem>? _moduleMenuItems;

    /// <summary>Shows a panel from the tray icon.</summary>
    [RelayCommand]
    private static void ShowPanel(PanelViewModel? panel)
    {
        if (panel is not null)
            panel.IsVisible = true;
    }

    /// <summary>Saves and applies changed settings.</summary>
    public void ApplySettings()
    {
        _settings.Save();
        _providers.Apply(_settings.Current);
        SyncPanels();
    }

    UserSettings IModuleHost.Settings => _settings.Current;
    IDialogService IModuleHost.Dialogs => _dialogs;
    void IModuleHost.SaveSettings() => _settings.Save();

    private ISourceModule? ModuleById(string id) => _modules.FirstOrDefault(m => m.Id == id);

    private ISourceModule? ModuleOf(PanelViewModel panel) => ModuleById(panel.Definition.ModuleId);

    /// <summary>Filters the shown entries of all panels by the search text.</summary>
    partial void OnSearchTextChanged(string value)
    {
        // The pending remote search is cancelled before clearing, so its hits cannot mix with
        // those for the new text.
        _searchCts?.Cancel();
        _searchCts = null;

        SearchResults.Clear();
        _remoteResults.Clear();
        var text = value.Trim();
        // Below two characters the popup closes and no remote search starts.
        if (text.Length < 2)
        {
            IsSearchOpen = false;
            return;
        }

        // The shown entries of all panels: from 2 characters, fresh.
        foreach (var row in Panels.SelectMany(p => p.AllRows)
            .Where(r => r.Title.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                || (r.Author?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (r.Item.Preview?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false))
            .OrderByDescending(r => r.Timestamp)
            .Take(50))
        {
            SearchResults.Add(row);
        }

        IsSearchOpen = SearchResults.Count > 0;

        // The search also covers hits that are not shown — after a short pause and
        // cancelled when the text keeps being changed.
        _searchCts = new CancellationTokenSource();
        // The task is not awaited; it swallows its own cancellation.
        _ = SearchRemoteAsync(text, _searchCts.Token);
    }

    /// <summary>Searches all panels that can search, besides the shown entries.</summary>
    internal async Task SearchRemoteAsync(string text, CancellationToken ct)
    {
        try
        {
            // Each keystroke cancels this delay, so the remote search only starts after a 400 ms
            // pause in typing.
            await Task.Delay(SearchDebounce, _time, ct);

            // Several panels can share one provider instance. Only the first panel per provider is
            // kept, so each provider is searched only once.
            var panels = Panels.Where(p => p.Provider is ISearchableSource)
                .GroupBy(p => p.Provider).Select(g => g.First()).ToList();

            foreach (var panel in panels)
            {
                IReadOnlyList<WorkItem> items;
                try
                {
                    items = await ((ISearchableSource)panel.Provider).SearchAsync(
                        text, _options.Search.MaxRemoteResults, ct);
                }
                // Only this search's own cancellation ends it; a provider's timeout counts as its failure.
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception e)
                {
                    _logger.LogInformation("Remote search in {ProviderId} failed: {Error}",
                        panel.Provider.Id, e.GetType().Name);
                    continue;
                }

                // This check after the await keeps hits for outdated text out of the list. The
                // loop below has no await, so no cancellation can slip in while it runs.
                ct.ThrowIfCancellationRequested();

                foreach (var item in items)
                {
                    // The same item may already be a local hit or a hit from an earlier provider.
                    // It is matched by provider id and item id.
                    if (SearchResults.Any(r => r.Item.ProviderId == item.ProviderId && r.Id == item.Id))
                        continue;

                    // The row already shown in a panel of this provider is preferred, so opening
                    // it acts on that panel's row. Otherwise a new row is attributed to the
                    // searching panel.
                    var source = Panels.FirstOrDefault(p => ReferenceEquals(p.Provider, panel.Provider)
                        && p.AllRows.Any(r => r.Id == item.Id));
                    var row = source?.AllRows.First(r => r.Id == item.Id) ?? new ItemRowViewModel(item, panel.Kind);

                    _remoteResults[row] = source ?? panel;
                    SearchResults.Add(row);
                }
            }

            // The popup can open here even when there were no local hits.
            IsSearchOpen = SearchResults.Count > 0;
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Opens the selected search result.</summary>
    [RelayCommand]
    private void OpenSearchResult(ItemRowViewModel? row)
    {
        // Without an argument the selected result is opened, or else the first one.
        row ??= SelectedSearchResult ?? SearchResults.FirstOrDefault();
        if (row is null)
            return;

        // Shown rows are found by reference first; remote-only rows are found through the map. If
        // neither matches, nothing opens but the search still closes.
        var panel = Panels.FirstOrDefault(p => p.AllRows.Contains(row)) ?? _remoteResults.GetValueOrDefault(row);
        panel?.Open(row);
        IsSearchOpen = false;
        // Clearing the text re-enters OnSearchTextChanged, which empties the results and the map.
        // The panel lookup above must therefore happen first.
        SearchText = string.Empty;
    }

    /// <summary>The panel name of a search result.</summary>
    public string PanelNameOf(ItemRowViewModel row) =>
        Panels.FirstOrDefault(p => p.AllRows.Contains(row))?.Name ?? string.Empty;

    /// <summary>Stores the current state of all panels.</summary>
    public void SaveState() => _tracker.Save();

    /// <inheritdoc />
    public void Dispose()
    {
        // Handlers are detached first, so no refresh reaches panels that are being disposed. The
        // tracker is saved last.
        _providers.SourcesChanged -= OnSourcesChanged;
        _timeTracker.Changed -= OnTimeTrackerChanged;
        Today.Dispose();
        foreach (var panel in Panels)
            panel.Dispose();

        foreach (var detail in Documents)
            detail.Dispose();

        _tracker.Save();
    }

    private static void RunOnUi(Action action)
    {
        // Without an application, as in tests or during shutdown, the action runs inline.
        // BeginInvoke queues the action and does not wait for it.
        var dispatcher = Application.Current?.Dispatcher;

        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }
}
