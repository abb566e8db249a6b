/*
 * Keeps one panel's rows in step with its source provider. Start launches a loop that calls
 * RefreshAsync on the definition's interval. Each refresh queries the provider unfiltered and
 * hands the result to ApplyResult, which diffs items into _rows by ordinal id and asks the
 * seen-item tracker which rows are New. It then sorts them into _sorted, and RebuildVisible
 * filters that list through the selected tab into Items while Recount refreshes per-tab counts and
 * notifies the host. User commands change rows at once and undo the change when the provider call
 * throws. Time tracking, ticket search, delete, complete and read-state features switch on by
 * testing which extra interfaces the provider implements.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using Microsoft.Extensions.Logging;

namespace DevInbox.Shell.ViewModels;

public sealed partial class PanelViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Besides answering queries, the provider's runtime type decides which features exist:
    /// worklog, searchable, deletable, completable, read-state, message and panel-resource
    /// interfaces are each tested with "is" where used.
    /// </summary>
    private readonly ISourceProvider _provider;
    /// <summary>
    /// Holds per-panel seen state keyed by Id: ApplyResult takes a baseline from it, Classify
    /// decides New or Changed, and ClearNew records items as seen.
    /// </summary>
    private readonly ISeenItemTracker _tracker;
    private readonly IPanelHost _host;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    /// <summary>
    /// Rows from the latest fetch, one per item id, compared ordinally so ids differing only in
    /// case are separate rows; _sorted and Items are derived from these instances.
    /// </summary>
    private readonly Dictionary<string, ItemRowViewModel> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Rows not in the fetch (opened, timed or found by ticket search), kept only so the
    /// running-timer text can be mirrored onto them.
    /// </summary>
    private readonly Dictionary<string, ItemRowViewModel> _outsideRows = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids removed locally by delete or complete; ApplyResult skips them and trims the set to ids
    /// still returned, so an id is forgotten once the provider drops it.
    /// </summary>
    private readonly HashSet<string> _deleted = new(StringComparer.Ordinal);
    /// <summary>
    /// All rows in display order for this kind; rebuilt by Sort in ApplyResult and RestoreRow, and
    /// edited in place by RemoveRow so no resort is needed there.
    /// </summary>
    private List<ItemRowViewModel> _sorted = [];
    /// <summary>
    /// Position of each id in the last result, filled only for Bookmark and Quote panels and read
    /// by Sort.
    /// </summary>
    private readonly Dictionary<string, int> _sourceOrder = new(StringComparer.Ordinal);

    [ObservableProperty] private string _name;
    [ObservableProperty] private FilterTabViewModel? _selectedTab;
    [ObservableProperty] private ItemRowViewModel? _selectedItem;

    /// <summary>
    /// Mirrors the selected tab's new count, as set by Recount.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNew), nameof(NewBadgeText))]
    private int _newCount;

    /// <summary>
    /// Counts unread rows in Items, so it reflects only the selected tab's view, not all fetched
    /// rows.
    /// </summary>
    [ObservableProperty] private int _unreadCount;
    /// <summary>
    /// Set from outside; ApplyResult reads it to decide on animation, and Tick ages rows only while
    /// it is true.
    /// </summary>
    [ObservableProperty] private bool _isShown;
    [ObservableProperty] private bool _isLoading;

    /// <summary>
    /// Set by RefreshAsync from the ratio of failed sources, or to Error when the whole query
    /// throws.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(HasPanelError), nameof(StatusLabel))]
    private HealthStatus _status;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(HasPanelError))]
    private string? _statusMessage;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))]
    private DateTimeOffset? _lastSuccess;

    /// <summary>
    /// The running-timer fields are written only by TickTimer and are all null while no timer runs.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRunningTimer))]
    private string? _runningTimerText;

    [ObservableProperty] private string? _runningTimerKey;
    [ObservableProperty] private string? _runningTimerTitle;
    [ObservableProperty] private string? _runningTimerElapsed;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnbookedTime))]
    private string? _unbookedText;

    /// <summary>
    /// Together with IsShown and the app-active flag, gates the aging of New rows in Tick.
    /// </summary>
    [ObservableProperty] private bool _isVisible = true;

    public bool HasUnbookedTime => CanTrackTime && UnbookedText != null;

    /// <summary>Rows of the selected tab, in display order.</summary>
    public ObservableCollection<ItemRowViewModel> Items { get; } = [];

    /// <summary>
    /// Index 0 is always the built-in All tab; DeleteTab, EditTab and MoveTab refuse built-in tabs,
    /// and MoveTab never moves anything into position 0.
    /// </summary>
    public ObservableCollection<FilterTabViewModel> Tabs { get; } = [];

    /// <summary>
    /// Replaced wholesale after every query that returns; a query that throws leaves the previous
    /// list in place.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSourceErrors), nameof(SourceErrorsText), nameof(HasPanelError))]
    private IReadOnlyList<SourceError> _sourceErrors = [];

    /// <summary>Search text for the header's ticket search box. Editing it searches under a
    /// debounce; clearing it drops the results.</summary>
    [ObservableProperty] private string _ticketSearchText = string.Empty;
    /// <summary>
    /// Opening is allowed only for panels whose provider supports both worklogs and search, as
    /// checked in ToggleTicketSearch.
    /// </summary>
    [ObservableProperty] private bool _isTicketSearchOpen;
    [ObservableProperty] private string? _ticketSearchStatus;
    /// <summary>
    /// May hold the same instances as _rows for fetched tickets, so timer and New state shown in
    /// search stay in sync with the list.
    /// </summary>
    public ObservableCollection<ItemRowViewModel> TicketSearchResults { get; } = [];

    public PanelViewModel(
        PanelDefinition definition,
        ISourceProvider provider,
        ISeenItemTracker tracker,
        IPanelHost host,
        TimeProvider time,
        ILogger logger,
        IEnumerable<FilterTabSettings>? tabs = null)
    {
        // Only the definition is null-checked; the constructor does no fetching, which waits for
        // Start or an explicit RefreshAsync.
        ArgumentNullException.ThrowIfNull(definition);
        Definition = definition;
        _provider = provider;
        _tracker = tracker;
        _host = host;
        _time = time;
        _logger = logger;
        _name = definition.Name;

        // The built-in All tab goes first, then configured tabs in the given order.
        Tabs.Add(new FilterTabViewModel(L.T("Filter_All"), FilterDefinition.All, isBuiltIn: true));
        foreach (var t in tabs ?? [])
            Tabs.Add(new FilterTabViewModel(t.Name, t.Filter));
        // Assigned to the backing field, not the property, so OnSelectedTabChanged does not run
        // before any rows exist.
        _selectedTab = Tabs[0];

        // BookmarkTree is get-only, so whether the panel uses the tree view is decided once here
        // from the initial kind.
        if (Kind == ProviderKind.Bookmark)
            BookmarkTree = new BookmarkTreeViewModel();
    }

    /// <summary>
    /// Replaced by UpdateDefinition; Id, Kind and the other computed properties read it live rather
    /// than caching.
    /// </summary>
    public PanelDefinition Definition { get; private set; }
    public string Id => Definition.Id;
    public ProviderKind Kind => Definition.Kind;
    public ISourceProvider Provider => _provider;
    public FilterSchema FilterSchema => _provider.FilterSchema;

    /// <summary>
    /// A glyph set on the definition overrides the per-kind default.
    /// </summary>
    public string IconGlyph => Definition.Glyph ?? KindGlyph;

    private string KindGlyph => Kind switch
    {
        ProviderKind.Bookmark => "\uE8A4",  // bookmark
        ProviderKind.Feed => "\uE715",   // globe
        ProviderKind.Message => "\uE8FD",  // mail
        ProviderKind.Calendar => "\uE787",  // calendar
        _ => "\uE8A1",  // incoming
    };

    /// <summary>Shown under the panel name; lists the configured sources.</summary>
    public string ContextText => Kind switch
    {
        ProviderKind.Feed
            => string.Join(", ", Definition.Sources.Select(s => s.Name)),
        ProviderKind.Message or ProviderKind.Calendar or ProviderKind.Ticket
            => string.Join(", ", Definition.Sources.Select(s => s.Name).Distinct()),
        ProviderKind.Bookmark
            => L.F(Definition.Sources.Count == 1 ? "Panel_BookmarkCountOne" : "Panel_BookmarkCount", Definition.Sources.Count),
        ProviderKind.Quote
            => L.F(Definition.Sources.Count == 1 ? "Panel_SymbolCountOne" : "Panel_SymbolCount", Definition.Sources.Count),
        _ => L.F(Definition.Sources.Count == 1 ? "Panel_FeedCountOne" : "Panel_FeedCount", Definition.Sources.Count),
    };

    /// <summary>Every item currently fetched, in display order (for commands and the status bar).</summary>
    public IReadOnlyList<ItemRowViewModel> AllRows => _sorted;

    public BookmarkTreeViewModel? BookmarkTree { get; }
    public bool IsBookmarkPanel => BookmarkTree != null;
    public bool IsTickerPanel => Kind == ProviderKind.Quote;

    /// <summary>Flat item grid, used by every panel but the bookmark tree and ticker.</summary>
    public bool ShowsList => !IsBookmarkPanel && !IsTickerPanel;

    public bool ShowsFilterTabs => ShowsList;

    /// <summary>False for ticker quotes.</summary>
    public bool HasItemStates => !IsTickerPanel;

    public double TickerSpeed => Definition.TickerSpeed;

    public bool HasNew => NewCount > 0;

    /// <summary>Can show a running timer, estimate and booking action for every item.</summary>
    public bool CanTrackTime => _provider is IWorklogSource;

    public bool HasRunningTimer => CanTrackTime && RunningTimerText != null;

    /// <summary>Ticket-style panels (Jira, …) can search issues from the header.</summary>
    public bool CanSearchTickets => CanTrackTime && _provider is ISearchableSource;

    /// <summary>
    /// Example: NewCount 3 gives "+3", formatted with the current culture.
    /// </summary>
    public string NewBadgeText => "+" + NewCount.ToString(CultureInfo.CurrentCulture);

    public bool HasSourceErrors => SourceErrors.Count > 0;

    /// <summary>
    /// The resource key is built from the enum name, so Degraded looks up "Health_Degraded".
    /// </summary>
    public string StatusLabel => L.T("Health_" + Status);

    /// <summary>A panel-level failure (the whole fetch failed) as opposed to per-source errors.</summary>
    public bool HasPanelError => Status == HealthStatus.Error && !HasSourceErrors
        && !string.IsNullOrEmpty(StatusMessage);

    /// <summary>
    /// One line per failing source as "name: message"; RefreshAsync also uses this as StatusMessage
    /// after partial failures.
    /// </summary>
    public string SourceErrorsText => string.Join(Environment.NewLine,
        SourceErrors.Select(e => $"{e.SourceName}: {e.Message}"));

    public bool CanEditSettings => Definition.CanEditSettings;

    /// <summary>Panel-level status for the header badge tooltip: the failure message while
    /// degraded, and the last successful refresh otherwise.</summary>
    public string StatusText
    {
        get
        {
            // Last success is shown in local time as HH:mm:ss; without one, a never-loaded text is
            // used.
            var last = LastSuccess is { } t
                ? L.F("Status_LastSuccess", t.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture))
                : L.T("Status_NeverLoaded");
            // Example: Name "Inbox" and no message gives "Inbox: " plus the last-success text;
            // with a message, the message follows the name and the last-success text goes on a
            // second line.
            return string.IsNullOrEmpty(StatusMessage)
                ? $"{Name}: {last}"
                : $"{Name}: {StatusMessage}{Environment.NewLine}{last}";
        }
    }

    /// <summary>Periodic refresh. First fetch happens immediately so a panel never starts empty.</summary>
    private CancellationTokenSource? _loopCts;

    /// <summary>
    /// Calling again while the loop runs does nothing because _loopCts is set; the loop task is not
    /// awaited, and RefreshAsync catches its own failures.
    /// </summary>
    public void Start()
    {
        if (_loopCts != null)
            return;
        _loopCts = new CancellationTokenSource();
        _ = RunLoopAsync(_loopCts.Token);
    }

    /// <summary>
    /// Computed properties based on Definition are not tracked by the generated notifications, so
    /// the ones the view shows are raised by hand before a refresh picks up the new sources.
    /// </summary>
    public void UpdateDefinition(PanelDefinition definition)
    {
        Definition = definition;
        Name = definition.Name;
        OnPropertyChanged(nameof(ContextText));
        OnPropertyChanged(nameof(CanEditSettings));
        OnPropertyChanged(nameof(TickerSpeed));
        RequestRefresh();
    }

    [RelayCommand]
    public void RequestRefresh()
    {
        // During a refresh this queues exactly one more pass; otherwise cancelling the delay token
        // ends the current wait early. Repeated calls still cause only one extra refresh.
        if (_refreshing)
            _refreshPending = true;
        _delayCts?.Cancel();
    }

    private CancellationTokenSource? _delayCts;
    private bool _refreshing;
    private bool _refreshPending;
    private bool _loadedOnce;

    /// <summary>
    /// Each pass refreshes, then waits the refresh interval on the injected TimeProvider. The wait
    /// has its own token source linked to the loop token, so RequestRefresh can cut short just the
    /// wait while Dispose stops the whole loop.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await RefreshAsync(ct);
            // Set either by RequestRefresh or by a concurrent RefreshAsync call that hit the
            // reentry guard; the loop then refreshes again without waiting.
            if (_refreshPending)
            {
                _refreshPending = false;
                continue;
            }

            // Disposed at the end of every iteration, so each wait gets a fresh source.
            using var delay = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _delayCts = delay;
            try
            {
                await Task.Delay(Definition.RefreshInterval, _time, delay.Token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Cleared so a later RequestRefresh outside a wait does not cancel a disposed
                // source.
                _delayCts = null;
            }
        }
    }

    /// <summary>
    /// Public so it can be awaited directly as well as from the loop. A cancellation is ignored
    /// only when the caller's own token was cancelled; any other exception, including a
    /// cancellation raised inside the provider, falls to the general handler and marks the panel
    /// Error.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // A second caller returns at once but leaves a pending flag, so the loop runs another pass
        // after the current one.
        if (_refreshing)
        {
            _refreshPending = true;
            return;
        }

        _refreshing = true;
        IsLoading = true;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Always fetch the panel source unfiltered; tab filters run locally,
            // so tab switches never hit providers.
            var result = await _provider.QueryAsync(Definition.ToPanelSource(), FilterDefinition.All, ct);
            // Rows are applied before the health fields change, so partial results still show when
            // some sources failed.
            ApplyResult(result);
            SourceErrors = result.Errors;
            // Example with three sources: no errors gives Ok, one or two give Degraded with
            // LastSuccess advanced, three or more give Error with LastSuccess kept. At least one
            // error is required, so a panel with no sources and no errors is Ok.
            var allFailed = result.Errors.Count > 0 && result.Errors.Count >= Definition.Sources.Count;
            Status = result.Errors.Count == 0 ? HealthStatus.Ok
                : allFailed ? HealthStatus.Error
                : HealthStatus.Degraded;
            StatusMessage = result.Errors.Count == 0 ? null : SourceErrorsText;
            if (!allFailed)
                LastSuccess = _time.GetUtcNow();
            _logger.LogInformation("Panel {PanelId} refreshed: {Count} items, {Errors} source errors, {Ms} ms",
                Id, result.Items.Count, result.Errors.Count, sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutting down — not a health event.
        }
        catch (Exception ex)
        {
            // The whole query failed: rows and SourceErrors keep their previous values, only the
            // health fields change.
            Status = HealthStatus.Error;
            StatusMessage = ex.Message;
            // Only the exception type name is logged; the message reaches the user through
            // StatusMessage.
            _logger.LogWarning("Panel {PanelId} refresh failed after {Ms} ms: {Error}", Id, sw.ElapsedMilliseconds, ex.GetType().Name);
        }
        finally
        {
            // Always reset, so a failed or cancelled refresh cannot leave the reentry guard stuck.
            IsLoading = false;
            _refreshing = false;
        }
    }

    /// <summary>Diffs a fetch result into the row collection, preserving identity and New state.</summary>
    public void ApplyResult(QueryResult result)
    {
        // Order matters below: the baseline is taken before classifying, rows are sorted before
        // the visible list is rebuilt, and Recount runs after RebuildVisible because it counts
        // unread rows in Items.
        ArgumentNullException.ThrowIfNull(result);

        // The first result seen for this panel id becomes the baseline: all its items are marked
        // seen, so a fresh panel does not flag everything New.
        if (!_tracker.HasBaseline(Id))
            _tracker.MarkSeen(Id, result.Items);

        // New rows animate only after the first load, while the panel is shown
        // and the highlight settings allow animation.
        var animateNews = _loadedOnce && IsShown && _host.Highlight.Animate;

        // Collects rows that turned New during this call, for the host notification at the end.
        var newRows = new List<ItemRowViewModel>();
        // Ids kept from this result; used to skip duplicates and to drop rows that vanished.
        var present = new HashSet<string>(StringComparer.Ordinal);
        // Example: deleted {a, b} and a result holding a and c leaves {a}; b is forgotten, so it
        // would show again if it came back later.
        _deleted.IntersectWith(result.Items.Select(i => i.Id));
        foreach (var item in result.Items)
        {
            if (_deleted.Contains(item.Id) || !present.Add(item.Id))
                // Deleted rows are gone until the provider stops returning them, even if
                // a refresh that raced the deletion still reports them. An id in the
                // result more than once is also skipped: there is always one row per id.
                continue;

            if (_rows.TryGetValue(item.Id, out var row))
            {
                // Updating in place keeps the row instance, so selection, bindings and timer state
                // survive the refresh.
                row.Update(item);
                // An existing row turns New again when the tracker classifies its
                // updated content as New or Changed.
                if (HasItemStates && !row.IsNew && _tracker.Classify(Id, item) is var state and not NewState.None)
                {
                    row.SetNew(state, animate: animateNews);
                    newRows.Add(row);
                }
            }
            else
            {
                // New rows inherit the panel's time-tracking flag when created.
                row = new ItemRowViewModel(item, Kind) { CanTrackTime = CanTrackTime };
                // Ticker rows never get a New state.
                var state = HasItemStates ? _tracker.Classify(Id, item) : NewState.None;
                if (state != NewState.None)
                {
                    row.SetNew(state, animate: animateNews);
                    newRows.Add(row);
                }

                _rows[item.Id] = row;
            }
        }

        // Drop rows no longer present.
        foreach (var gone in _rows.Keys.Where(id => !present.Contains(id)).ToList())
            _rows.Remove(gone);

        // Capture source order before sorting so Bookmark/Ticker panels can
        // preserve the configured/discovery order after local filter changes
        // (no hardcoded dates or alphabetical resorting). Keyed by Id so
        // it survives identity-preserving updates.
        if (Kind is ProviderKind.Bookmark or ProviderKind.Quote)
        {
            // Example: items x, y, x give x = 0 and y = 1; TryAdd keeps the first position of a
            // repeated id.
            _sourceOrder.Clear();
            foreach (var item in result.Items)
                _sourceOrder.TryAdd(item.Id, _sourceOrder.Count);
        }

        // RefreshTimers runs after sorting so newly added rows get timer text, and _loadedOnce is
        // set last so only later calls animate.
        _sorted = Sort(_rows.Values);
        RebuildVisible();
        Recount();
        RefreshTimers();
        _loadedOnce = true;

        var now = _time.GetUtcNow();
        var filter = SelectedTab?.Filter ?? FilterDefinition.All;
        // Only new rows that pass the selected tab's filter are reported: four new rows with one
        // match calls OnNewItems with 1, and none means no call.
        var added = newRows.Count(r => filter.Matches(r.Item, now));
        if (added > 0)
            _host.OnNewItems(this, added);
    }

    /// <summary>Called by the host clock: ages visible-new rows toward clearing.</summary>
    public void Tick(TimeSpan elapsed, bool appActive)
    {
        // Runs before the visibility checks so the running timer keeps counting while the panel is
        // hidden.
        TickTimer();

        // The arrival glow lasts a single tick.
        foreach (var row in Items)
            if (row.JustArrived)
                row.JustArrived = false;

        // New rows age only while the panel is shown, the app is active and the panel is visible.
        if (!IsShown || !appActive || !IsVisible)
            return;

        // Zero or negative settings become one second. Example: a setting of 5 with one-second
        // ticks clears a row on its fifth visible tick.
        var threshold = TimeSpan.FromSeconds(Math.Max(1, _host.Highlight.ClearAfterVisibleSeconds));
        var cleared = new List<ItemRowViewModel>();
        // Only rows in Items age, so New rows hidden by the selected tab keep their state.
        foreach (var row in Items)
        {
            if (!row.IsNew) continue;
            row.VisibleTime += elapsed;
            if (row.VisibleTime >= threshold)
                cleared.Add(row);
        }
        if (cleared.Count > 0)
            ClearNew(cleared);
    }

    [RelayCommand]
    public void MarkAllSeen()
    {
        // Covers every fetched row, including those the selected tab hides.
        var rows = _sorted.Where(r => r.IsNew).ToList();
        ClearNew(rows);
    }

    /// <summary>Clears panel-New for rows the user visibly handled (activation, hard-highlight click).</summary>
    public void MarkSeen(IEnumerable<ItemRowViewModel> rows)
    {
        // Only rows that are still New and are the exact instance in _rows count; stale rows from
        // an earlier fetch and outside rows are ignored.
        var stillPresent = rows.Where(r => r.IsNew &&
            _rows.TryGetValue(r.Id, out var current) && ReferenceEquals(current, r)).ToList();
        ClearNew(stillPresent);
    }

    /// <summary>
    /// Clears each row's state, records the items as seen so later classification does not flag
    /// them again, then recounts; an empty list touches neither tracker nor host.
    /// </summary>
    private void ClearNew(IReadOnlyCollection<ItemRowViewModel> rows)
    {
        if (rows.Count == 0)
            return;
        foreach (var row in rows)
            row.ClearNew();
        _tracker.MarkSeen(Id, rows.Select(r => r.Item));
        Recount();
    }

    [RelayCommand]
    public void Open(ItemRowViewModel? row)
    {
        if (row == null)
            return;
        // Registered first so an opened row from ticket search gets timer text mirrored onto it.
        TrackOutsideRow(row);
        ClearNew([row]);
        _host.OpenItem(this, row);
    }

    [RelayCommand]
    private void OpenInBrowser(ItemRowViewModel? row)
    {
        // Needs a URL unless the provider serves local files.
        if (row != null && (row.Item.Url != null || _provider is ILocalFileSource))
        {
            ClearNew([row]);
            _host.OpenInBrowser(this, row);
        }
    }

    [RelayCommand]
    private Task ToggleRead(ItemRowViewModel? row) => row == null ? Task.CompletedTask : SetReadAsync(row, !row.IsRead);

    /// <summary>Marks a row read or unread at the source and locally.</summary>
    public async Task SetReadAsync(ItemRowViewModel row, bool read)
    {
        // Asking for the state the row already has does nothing and makes no provider call.
        ArgumentNullException.ThrowIfNull(row);
        if (row.IsRead == read)
            return;

        var previous = row.Item;
        // The row changes at once; the provider receives the previous item, from before the read
        // change.
        row.Update(previous with { IsRead = read });
        Recount();
        try
        {
            // The message interface is checked first when a provider implements both; a provider
            // with neither changes only the local row.
            switch (_provider)
            {
                case IMessageSource messages:
                    await messages.MarkAsReadAsync(previous, read);
                    break;
                case IReadStateSource readState:
                    await readState.MarkAsReadAsync(previous, read);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Rolls back the row and counts and shows the message; Status is left unchanged.
            row.Update(previous);
            Recount();
            StatusMessage = ex.Message;
            _logger.LogWarning("Panel {PanelId}: changing read state failed: {Error}", Id, ex.GetType().Name);
        }
    }

    /// <summary>Whether delete is available at all. Providers without a delete API say no.</summary>
    public bool CanDelete => _provider is IDeletableSource;

    [RelayCommand]
    public async Task DeleteAsync(ItemRowViewModel? row)
    {
        // Only fetched rows can be deleted; outside and search rows fail the _rows check.
        if (row == null || _provider is not IDeletableSource { } deletable || !_rows.ContainsKey(row.Id))
            return;

        // A provider can decide a delete is permanent; that is confirmed first.
        if (deletable.WillDeletePermanently(row.Item) && !_host.Confirm(L.F("Panel_DeleteConfirmPermanent", row.Title)))
            return;

        // Removed before the provider call, and marked deleted so a refresh finishing meanwhile
        // does not bring it back.
        RemoveRow(row);
        try
        {
            await deletable.DeleteAsync(row.Item);
        }
        catch (Exception ex)
        {
            // Puts the row back at its sorted position; the earlier selection is not restored.
            RestoreRow(row);
            StatusMessage = L.F("Panel_DeleteFailed", ex.Message);
            _logger.LogWarning("Panel {PanelId}: delete failed: {Error}", Id, ex.GetType().Name);
        }
    }

    /// <summary>Whether completing a task is available.</summary>
    public bool CanComplete => _provider is ICompletableSource;

    [RelayCommand]
    public async Task CompleteAsync(ItemRowViewModel? row)
    {
        // As with delete, only fetched rows qualify.
        if (row == null || _provider is not ICompletableSource { } completable || !_rows.ContainsKey(row.Id))
            return;
        // A recurring task keeps its row; the panel re-queries once it is completed
        // so the next occurrence shows.
        var recurring = completable.IsRecurring(row.Item);
        // Non-recurring tasks leave the list immediately.
        if (!recurring)
            // Leave immediately; the row comes back if completing fails.
            RemoveRow(row);
        try
        {
            await completable.CompleteAsync(row.Item);
            // The recurring row stays, and the refresh fetches its next occurrence; on failure
            // there is nothing to restore.
            if (recurring)
                RequestRefresh();
        }
        catch (Exception ex)
        {
            if (!recurring)
                RestoreRow(row);
            StatusMessage = L.F("Panel_CompleteFailed", ex.Message);
            _logger.LogWarning("Panel {PanelId}: complete failed: {Error}", Id, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Takes the index before removal to pick a neighbour: in a, b, c removing b selects c, and
    /// removing c selects b through the clamp. A row not in Items gives -1, which clamps to the
    /// first row.
    /// </summary>
    private void RemoveRow(ItemRowViewModel row)
    {
        var index = Items.IndexOf(row);
        _deleted.Add(row.Id);
        _rows.Remove(row.Id);
        _sorted.Remove(row);
        RebuildVisible();
        Recount();
        // Selection moves only when nothing was selected or the removed row was.
        if (SelectedItem == null || ReferenceEquals(SelectedItem, row))
            SelectedItem = Items.Count == 0 ? null : Items[Math.Clamp(index, 0, Items.Count - 1)];
        _host.OnItemDeleted(this, row);
    }

    private void RestoreRow(ItemRowViewModel row)
    {
        // Reverses RemoveRow and rebuilds the order from all rows, since the row's old position
        // was not kept.
        _deleted.Remove(row.Id);
        _rows[row.Id] = row;
        _sorted = Sort(_rows.Values);
        RebuildVisible();
        Recount();
    }

    [RelayCommand]
    private async Task MarkAllRead()
    {
        try
        {
            // Read-state providers get one bulk call for the panel's sources, and message
            // providers one call per unread row; other providers change only local rows.
            if (_provider is IReadStateSource readState)
            {
                await readState.MarkAllAsReadAsync(Definition.ToPanelSource());
            }
            else if (_provider is IMessageSource messages)
            {
                // Snapshot, then calls one at a time; if one throws, earlier rows stay marked at
                // the source while no local row has changed yet.
                foreach (var row in _sorted.Where(r => !r.IsRead).ToList())
                    await messages.MarkAsReadAsync(row.Item, true);
            }

            // Local rows change only after every provider call has succeeded.
            foreach (var row in _sorted.Where(r => !r.IsRead))
                row.Update(row.Item with { IsRead = true });
            Recount();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            _logger.LogWarning("Panel {PanelId}: mark all read failed: {Error}", Id, ex.GetType().Name);
        }
    }

    /// <summary>Timers live on rows of any panel; one per shell, so starting another moves it.</summary>
    [RelayCommand]
    private void ToggleTimer(ItemRowViewModel? row)
    {
        // Timers are keyed by provider id, account id and row id; the host's tracker may be null,
        // in which case nothing happens.
        if (row != null && CanTrackTime)
        {
            TrackOutsideRow(row);
            _host.TimeTracker?.Toggle(Definition.ProviderId, Definition.AccountId, row.Id, row.Title);
        }
    }

    /// <summary>A row from outside this panel (open, timer, or ticket search) needs the panel's
    /// timer to tick for it too; anything already in the panel is mirrored by RefreshTimers.</summary>
    private void TrackOutsideRow(ItemRowViewModel row)
    {
        // Only rows missing from _rows are added; a later row with the same id replaces the
        // earlier entry.
        if (CanTrackTime && !_rows.ContainsKey(row.Id))
        {
            row.CanTrackTime = true;
            _outsideRows[row.Id] = row;
        }
    }

    [RelayCommand]
    private void ToggleTicketSearch()
    {
        if (IsTicketSearchOpen)
            CloseTicketSearch();
        else if (CanSearchTickets)
            IsTicketSearchOpen = true;
    }

    [RelayCommand]
    public void CloseTicketSearch()
    {
        // Setting the text to empty already cancels and clears through the change handler, but
        // only when the text was not empty; the explicit steps cover that case.
        IsTicketSearchOpen = false;
        TicketSearchText = string.Empty;
        _ticketSearchCts?.Cancel();
        TicketSearchResults.Clear();
        TicketSearchStatus = null;
    }

    private CancellationTokenSource? _ticketSearchCts;
    /// <summary>
    /// Typing pause before a search starts.
    /// </summary>
    private static readonly TimeSpan TicketSearchDebounce = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Passed to the provider as the result limit.
    /// </summary>
    internal const int TicketSearchMaxResults = 25;

    /// <summary>
    /// Each edit cancels the pending search and starts a new delayed one: typing "AB" then "ABC"
    /// within the pause searches only "ABC". Whitespace-only text clears the results without
    /// searching.
    /// </summary>
    partial void OnTicketSearchTextChanged(string value)
    {
        _ticketSearchCts?.Cancel();
        _ticketSearchCts?.Dispose();
        _ticketSearchCts = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            TicketSearchResults.Clear();
            TicketSearchStatus = null;
            return;
        }

        _ticketSearchCts = new CancellationTokenSource();
        _ = SearchTicketsAfterPauseAsync(value, _ticketSearchCts.Token);
    }

    /// <summary>
    /// Waits on the injected TimeProvider; a cancellation during either the pause or the search
    /// ends quietly.
    /// </summary>
    private async Task SearchTicketsAfterPauseAsync(string text, CancellationToken ct)
    {
        try
        {
            await Task.Delay(TicketSearchDebounce, _time, ct);
            await SearchTicketsAsync(text, ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Internal and without debounce, so it can be called directly. The status shows a searching
    /// text until the query returns.
    /// </summary>
    internal async Task SearchTicketsAsync(string text, CancellationToken ct)
    {
        if (_provider is not ISearchableSource searchable)
            return;

        TicketSearchStatus = L.T("TicketSearch_Searching");
        IReadOnlyList<WorkItem> matches;
        try
        {
            matches = await searchable.SearchAsync(text, TicketSearchMaxResults, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A newer search cancelled this one and owns the results, so nothing is touched.
            return;
        }
        catch (Exception ex)
        {
            TicketSearchResults.Clear();
            TicketSearchStatus = L.F("TicketSearch_Failed", ex.Message);
            _logger.LogInformation("Panel {PanelId}: ticket search failed: {Error}", Id, ex.GetType().Name);
            return;
        }
        // A search that completed after being cancelled is discarded.
        if (ct.IsCancellationRequested)
            return;

        TicketSearchResults.Clear();
        // Only the first match for each id is used.
        foreach (var item in matches.DistinctBy(i => i.Id))
        {
            // A row the panel already tracks keeps its identity, so ticks and marks stay together;
            // anything outside the fetch becomes an outside row and joins the ticking rows.
            var row = _rows.GetValueOrDefault(item.Id) ?? _outsideRows.GetValueOrDefault(item.Id);
            // A fetched row is preferred over an outside one; outside rows take the search data,
            // while fetched rows keep what the last fetch set.
            if (row == null)
                row = new ItemRowViewModel(item, Kind) { CanTrackTime = CanTrackTime };
            else if (!_rows.ContainsKey(item.Id))
                row.Update(item);
            // Does nothing for fetched rows, so only rows outside the fetch join _outsideRows.
            TrackOutsideRow(row);
            TicketSearchResults.Add(row);
        }

        // The status is cleared when there are results and shows a no-results text otherwise.
        TicketSearchStatus = TicketSearchResults.Count == 0 ? L.T("TicketSearch_NoResults") : null;
        // Gives the result rows their timer text right away.
        RefreshTimers();
    }

    [RelayCommand]
    private void StopTimer() => _host.TimeTracker?.Stop();

    [RelayCommand]
    private void BookTime() => _host.BookTime();

    [RelayCommand]
    private void ShowTimeStats() => _host.ShowTimeStats();

    /// <summary>Mirrors the shell's current timer onto this panel's rows: the running one
    /// carries its elapsed colon format; any other with recorded time shows its
    /// accumulated time.</summary>
    public void RefreshTimers()
    {
        // Panels without worklog support, or a host without a tracker, skip all timer mirroring.
        if (!CanTrackTime || _host.TimeTracker is not { } tracker)
            return;
        var running = tracker.Running;
        // Distinct keeps a row from being processed twice if it is in both lists.
        foreach (var row in _sorted.Concat(_outsideRows.Values).Distinct())
        {
            // A row counts as running only when the running entry matches this panel's provider,
            // account and row id.
            var isRunning = running?.IsFor(Definition.ProviderId, Definition.AccountId, row.Id) ?? false;
            var total = tracker.TotalFor(Definition.ProviderId, Definition.AccountId, row.Id);
            row.IsTimerRunning = isRunning;
            // The running row shows elapsed time with seconds; another row shows its recorded
            // total if positive, or nothing.
            row.TimerText = isRunning
                ? TimeTracker.Format(running!.Duration(tracker.Now), withSeconds: true)
                : total > TimeSpan.Zero ? TimeTracker.Format(total) : null;
        }

        // Tracked-but-not-booked time, account-wide, as a hover tooltip on each panel
        // header badge.
        var unbooked = tracker.Stopped.Aggregate(TimeSpan.Zero, (sum, e) => sum + e.Duration(tracker.Now));
        // Sums all stopped entries of the host-wide tracker, so every time-tracking panel shows
        // the same total.
        UnbookedText = unbooked > TimeSpan.Zero ? TimeTracker.Format(unbooked) : null;
        // Updates the header fields from the running entry after the per-row pass.
        TickTimer();
    }

    private void TickTimer()
    {
        // A lighter version of RefreshTimers called on every Tick: it updates only the header and
        // the running row.
        if (!CanTrackTime || _host.TimeTracker is not { } tracker)
            return;
        var running = tracker.Running;
        if (running == null)
        {
            // Chained assignment clears all four header fields at once.
            RunningTimerText = RunningTimerKey = RunningTimerTitle = RunningTimerElapsed = null;
            return;
        }
        var elapsed = TimeTracker.Format(running.Duration(tracker.Now), withSeconds: true);
        RunningTimerKey = running.ItemId;
        RunningTimerElapsed = elapsed;
        // Example: item "X-1" gives "X-1 · " followed by the formatted elapsed time.
        RunningTimerText = running.ItemId + " · " + elapsed;
        // The row title is used only when the timer belongs to this panel's provider and account
        // and the row is fetched; otherwise the title stored in the timer entry is shown.
        var ownRow = running.ProviderId == Definition.ProviderId && running.AccountId == Definition.AccountId
            && _rows.TryGetValue(running.ItemId, out var row) ? row : null;
        RunningTimerTitle = ownRow?.Title ?? running.Title;
        if (ownRow != null)
        {
            ownRow.IsTimerRunning = true;
            ownRow.TimerText = elapsed;
        }

        // A running ticket found through the ticket search is an outside row.
        if (running.ProviderId == Definition.ProviderId && running.AccountId == Definition.AccountId
            && _outsideRows.TryGetValue(running.ItemId, out var outside) && outside != ownRow)
        {
            // Covers a running ticket reached only through search or open, which lives in
            // _outsideRows instead of _rows.
            outside.IsTimerRunning = true;
            outside.TimerText = elapsed;
        }
    }

    [RelayCommand]
    private void EditSettings() => _host.EditPanel(this);

    public bool CanEditConnection => Definition.CanEditConnection;

    [RelayCommand]
    private void EditConnection() => _host.EditConnection(this);

    [RelayCommand]
    private void Remove() => _host.RemovePanel(this);

    [RelayCommand]
    private void AddTab()
    {
        // The host dialog returns null on cancel. Otherwise the tab is appended and selected,
        // which rebuilds the list through the change handler, and then saved.
        var tab = _host.EditFilterTab(this, new FilterTabSettings { Name = L.T("Filter_NewTab") });
        if (tab == null)
            return;
        var vm = new FilterTabViewModel(tab.Name, tab.Filter);
        Tabs.Add(vm);
        SelectedTab = vm;
        _host.SaveFilterTabs(this);
    }

    [RelayCommand]
    private void EditTab(FilterTabViewModel? tab)
    {
        if (tab == null || tab.IsBuiltIn)
            return;
        // Built-in tabs are never edited; the dialog gets a copy of the tab's settings, not the
        // tab itself.
        var result = _host.EditFilterTab(this, new FilterTabSettings { Name = tab.Name, Filter = tab.Filter });
        if (result == null)
            return;
        tab.Name = result.Name;
        tab.Filter = result.Filter;
        // Rebuilds even when the edited tab is not selected, because Recount's per-tab counts
        // depend on every filter.
        RebuildVisible();
        Recount();
        _host.SaveFilterTabs(this);
    }

    [RelayCommand]
    private void DeleteTab(FilterTabViewModel? tab)
    {
        if (tab == null || tab.IsBuiltIn)
            return;
        // Switches to All first so the selection never points at a removed tab.
        if (ReferenceEquals(SelectedTab, tab))
            SelectedTab = Tabs[0];
        Tabs.Remove(tab);
        _host.SaveFilterTabs(this);
    }

    [RelayCommand]
    private void MoveTabLeft(FilterTabViewModel? tab) => MoveTab(tab, -1);

    [RelayCommand]
    private void MoveTabRight(FilterTabViewModel? tab) => MoveTab(tab, 1);

    private void MoveTab(FilterTabViewModel? tab, int delta)
    {
        if (tab == null || tab.IsBuiltIn)
            return;
        // Example: with All, A, B, moving A left targets 0 and is refused, while moving A right
        // gives All, B, A.
        var from = Tabs.IndexOf(tab);
        var to = from + delta;
        // Position 0 is fixed: All stays first.
        if (to < 1 || to >= Tabs.Count)
            return;
        Tabs.Move(from, to);
        _host.SaveFilterTabs(this);
    }

    /// <summary>
    /// Exports custom tabs in their current order; All is left out because the constructor always
    /// adds it.
    /// </summary>
    public IReadOnlyList<FilterTabSettings> ExportTabs() =>
        Tabs.Where(t => !t.IsBuiltIn).Select(t => new FilterTabSettings { Name = t.Name, Filter = t.Filter }).ToList();

    /// <summary>
    /// The ordinal id tie-break keeps equal timestamps in the same order across refreshes. For
    /// Bookmark and Quote, ids missing from _sourceOrder sort after all known ones via
    /// int.MaxValue.
    /// </summary>
    private List<ItemRowViewModel> Sort(IEnumerable<ItemRowViewModel> rows) => Kind switch
    {
        // Meeting panels are chronological by event start.
        ProviderKind.Calendar => rows.OrderBy(r => r.Timestamp).ThenBy(r => r.Id, StringComparer.Ordinal).ToList(),
        // Bookmark/Ticker panels keep the source-provided order
        ProviderKind.Bookmark or ProviderKind.Quote => rows
            .OrderBy(r => _sourceOrder.GetValueOrDefault(r.Id, int.MaxValue))
            .ThenBy(r => r.Id, StringComparer.Ordinal)
            .ToList(),
        // Everything else sorts recent-first.
        _ => rows.OrderByDescending(r => r.Timestamp).ThenBy(r => r.Id, StringComparer.Ordinal).ToList(),
    };

    /// <summary>
    /// Switching tabs re-filters and recounts locally; the provider is not queried again.
    /// </summary>
    partial void OnSelectedTabChanged(FilterTabViewModel? value)
    {
        RebuildVisible();
        Recount();
    }

    private void RebuildVisible()
    {
        // Filters are evaluated against the current time on every rebuild, so time-based filters
        // change as time passes.
        var now = _time.GetUtcNow();
        var filter = SelectedTab?.Filter ?? FilterDefinition.All;
        // An empty filter uses _sorted itself instead of a copy.
        var visible = filter.IsEmpty ? _sorted : _sorted.Where(r => filter.Matches(r.Item, now)).ToList();
        // Merges into the existing collection instead of replacing it, so the view keeps its bound
        // collection.
        CollectionMerge.MergeInto(Items, visible);
        BookmarkTree?.SetRows(visible);
    }

    /// <summary>
    /// Evaluates every tab's filter against every row, so the cost grows with tabs times rows; an
    /// empty filter counts all rows.
    /// </summary>
    private void Recount()
    {
        var now = _time.GetUtcNow();
        foreach (var tab in Tabs)
        {
            int hits = 0, news = 0;
            foreach (var r in _sorted)
            {
                if (!tab.Filter.IsEmpty && !tab.Filter.Matches(r.Item, now))
                    continue;
                hits++;
                if (r.IsNew)
                    news++;
            }
            tab.HitCount = hits;
            tab.NewCount = news;
        }

        // The header badge follows the selected tab, not all rows.
        NewCount = SelectedTab?.NewCount ?? 0;
        UnreadCount = Items.Count(r => !r.IsRead);
        BookmarkTree?.RefreshNewCounts();
        // The host is notified on every recount, even when no number changed.
        _host.OnCountsChanged(this);
    }

    /// <summary>
    /// Cancels the pending search and the refresh loop; a refresh then in flight ends through its
    /// cancelled token without being reported as a health event.
    /// </summary>
    public void Dispose()
    {
        _ticketSearchCts?.Cancel();
        _ticketSearchCts?.Dispose();
        _ticketSearchCts = null;
        _loopCts?.Cancel();
        _loopCts?.Dispose();
        _loopCts = null;
        // Whoever acquires a panel's source-owned resources gives them back.
        (_provider as IPanelResources)?.ReleasePanel(Id);
    }
}
