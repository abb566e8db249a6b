/*
 * Gathers rows from every visible panel into three ordered sections for the current local day:
 * Schedule, Due and Arrived. Each rebuild starts from scratch but reuses entry objects keyed by
 * panel, row and section. A rebuild runs when the panel collection changes, when a panel's
 * visibility or name changes, and once per clock minute through Tick. Tick also adds up visible
 * time on new rows and hands them back to their panels as seen. The commands forward actions to
 * the owning panel and record opened rows, so those rows stay listed until the day changes.
 * Dispose detaches the handlers on the collection and on the panels.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>
/// Dashboard of the current day, built from the visible panels. It has three sections:
/// calendar entries running today, items due today or overdue, and items that arrived
/// today and are unread, new or were opened here in this session.
/// <para/>
/// A view, not a store: the panels are its single source of truth.
/// </summary>
public sealed partial class TodayViewModel : ObservableObject, IDisposable
{
    public const string ContentId = "devinbox-today";

    private readonly ObservableCollection<PanelViewModel> _panels;
    private readonly TimeProvider _time;
    /// <summary>
    /// Invoked on every counting Tick, so a change to the highlight settings takes effect without
    /// recreating the view model.
    /// </summary>
    private readonly Func<HighlightSettings> _highlight;
    /// <summary>The local day of the last rebuild.</summary>
    private DateOnly _day;
    /// <summary>The clock time at which the view was last rebuilt (minute); staleness check in <see cref="Tick"/>.</summary>
    private long _minute = -1L;

    /// <summary>Panels on which the view has registered its handlers.</summary>
    private readonly HashSet<PanelViewModel> _subscribed = [];

    /// <summary>
    /// The current entries, keyed by
    /// panel, row and section: a refresh reuses the same entry for a continuing
    /// combination. An item moving between sections gets a fresh entry.
    /// </summary>
    private Dictionary<(PanelViewModel Panel, ItemRowViewModel Row, TodaySection Section), TodayEntryViewModel> _entries = [];

    /// <summary>Rows opened from this view today, by reference identity.</summary>
    private readonly HashSet<ItemRowViewModel> _opened = new(ReferenceEqualityComparer.Instance);

    public string Id => ContentId;

    public string Name => L.T("Today_Title");

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNew), nameof(NewBadgeText))]
    private int _newCount;

    public bool HasNew => NewCount > 0;
    public string NewBadgeText => "+" + NewCount.ToString(System.Globalization.CultureInfo.CurrentCulture);

    [ObservableProperty] private bool _isShown;
    [ObservableProperty] private bool _isVisible = true;

    [ObservableProperty] private string _dateText = string.Empty;
    [ObservableProperty] private bool _isEmpty = true;

    public ObservableCollection<TodayEntryViewModel> Schedule { get; } = [];
    public ObservableCollection<TodayEntryViewModel> Due { get; } = [];
    public ObservableCollection<TodayEntryViewModel> Arrived { get; } = [];

    /// <summary>
    /// Subscribes to the current panels but does not build. The sections stay empty and IsEmpty
    /// stays true until the first Rebuild, which the first Tick forces because _minute starts at
    /// -1.
    /// </summary>
    public TodayViewModel(ObservableCollection<PanelViewModel> panels, TimeProvider time, Func<HighlightSettings> highlight)
    {
        ArgumentNullException.ThrowIfNull(panels);
        _panels = panels;
        _time = time;
        _highlight = highlight;
        _panels.CollectionChanged += OnPanelsChanged;
        Subscribe();
    }

    /// <summary>The entries of all three sections.</summary>
    private IEnumerable<TodayEntryViewModel> AllEntries => Schedule.Concat(Due).Concat(Arrived);

    public void Rebuild()
    {
        // One clock reading per rebuild, so every comparison in this pass uses the same Now.
        var day = TodayWindow.For(_time.GetUtcNow(), _time.LocalTimeZone);
        // Whole minutes since the Unix epoch: 125 seconds gives 2. Tick rebuilds when the current
        // value differs from this one.
        _minute = day.Now.ToUnixTimeSeconds() / 60;
        // _day starts at its default value, so the first rebuild always takes this branch and sets
        // DateText.
        if (day.Date != _day)
        {
            // A new day: what was opened yesterday no longer keeps entries in the list.
            _day = day.Date;
            _opened.Clear();
            // "D" is the long date pattern of the current culture, shown in the window's zone.
            DateText = TimeZoneInfo.ConvertTime(day.Now, day.Zone).ToString("D", System.Globalization.CultureInfo.CurrentCulture);
        }
        // Reuse existing entries
        var old = _entries;
        // Only the entries found in this pass are copied from old, so entries whose combination no
        // longer occurs are dropped.
        _entries = [];
        // Duplicates are detected by provider and item id across all panels, so only the first
        // visible panel in collection order lists a shared item. Rows that do not classify are
        // skipped before this check and block nothing.
        var listed = new HashSet<(ISourceProvider, string)>();
        foreach (var panel in _panels.Where(static p => p.IsVisible))
        {
            foreach (var row in panel.AllRows)
            {
                // _opened is matched by row reference, so an opened row can stay in Arrived after
                // it has been read.
                if (Classify(row, panel.Kind, day, _opened.Contains(row)) is not { } section) continue;
                // The same item of one source appears only once.
                if (!listed.Add((panel.Provider, row.Id))) continue;
                var key = (panel, row, section);
                // An entry is reused only when panel, row and section all match; a row that
                // changes section gets a new entry object.
                var entry = old.GetValueOrDefault(key) ?? new TodayEntryViewModel(panel, row, section);
                // Reused entries are described again too, so their flags and time texts follow the
                // clock on every rebuild.
                Describe(entry, day);
                _entries[key] = entry;
            }
        }

        // A lookup yields an empty sequence for a section without entries. In the sorts below,
        // OrderByDescending on a bool puts true first, and OrderBy on IsDueAllDay puts timed items
        // (false) before all-day ones.
        var sections = _entries.Values.ToLookup(static e => e.Section);
        // Timeline order: all-day events and events running since before today first,
        // afterwards by start time; the tie-break title is locale-sensitive.
        CollectionMerge.MergeInto(Schedule, [.. sections[TodaySection.Schedule]
            .OrderByDescending(e => StartsBeforeToday(e.Row.Item, day))
            .ThenBy(e => e.Row.Timestamp)
            .ThenBy(e => e.Row.Title, StringComparer.CurrentCulture)]);
        // By due day, timed items before all-day ones, then by due time and title.
        CollectionMerge.MergeInto(Due, [.. sections[TodaySection.Due]
            .OrderBy(e => e.Row.Item.DueDateIn(day.Zone))
            .ThenBy(e => e.Row.Item.IsDueAllDay)
            .ThenBy(e => e.Row.Item.Due)
            .ThenBy(e => e.Row.Title, StringComparer.CurrentCulture)]);
        // Most recent on top; the tie-break id keeps a minute-coarse timestamp
        // from reshuffling rows on every refresh. Ordinal on purpose: ids only need to
        // be stable, and locale collation would merely change the tie-break order.
        CollectionMerge.MergeInto(Arrived, [.. sections[TodaySection.Arrived]
            .OrderByDescending(e => e.Row.Timestamp)
            .ThenBy(e => e.Row.Id, StringComparer.Ordinal)]);

        IsEmpty = _entries.Count == 0;
        // Counts rows, not entries, that are still new; this value drives the badge text, for
        // example "+3".
        NewCount = _entries.Values.Select(static e => e.Row).Distinct().Count(static r => r.IsNew);
    }

    /// <summary>
    /// The section of an item on the day or <c>null</c>. Some source kinds contribute nothing;
    /// calendar items belong to the schedule when they run today. Other items are due when
    /// their due day is today or earlier, otherwise they count as arrived when they came in
    /// today and are unread, new or were opened in this session (<paramref name="openedToday"/>).
    /// </summary>
    internal static TodaySection? Classify(
        ItemRowViewModel row,
        ProviderKind kind,
        TodayWindow day,
        bool openedToday = false)
    {
        var item = row.Item;
        switch (kind)
        {
            // Quote panels never contribute, whatever their dates.
            case ProviderKind.Quote:
                return null;
            case ProviderKind.Calendar:
                // Calendar items only ever go to Schedule, never to Due or Arrived, even when they
                // carry a due date.
                return IsToday(item, day) ? TodaySection.Schedule : null;
            default:
                // Due takes precedence over Arrived: an item due yesterday lands here whether it
                // is read or not, and Describe marks it overdue.
                if (item.DueDateIn(day.Zone) is { } due && due <= day.Date)
                    return TodaySection.Due;
                // Both conditions must hold. A read, not new, not opened item from today returns
                // null, and so does an unread item from yesterday.
                return (!row.IsRead || row.IsNew || openedToday) && day.LocalDate(item.Timestamp) == day.Date
                    ? TodaySection.Arrived
                    : null;
        }
    }

    /// <summary>
    /// An activity today, even if it only crosses the boundary. All-day activities cover their
    /// local days up to their end, or a single day when the end is missing or not after the start.
    /// </summary>
    private static bool IsToday(WorkItem item, TodayWindow day)
    {
        if (item.IsAllDay)
        {
            var start = day.LocalDate(item.Timestamp);
            // The end day is exclusive. An event starting on day D and ending on D+2 covers D and
            // D+1; without a usable end it covers D only.
            var until = item.End is { } end && day.LocalDate(end) > start ? day.LocalDate(end) : start.AddDays(1);
            return start <= day.Date && day.Date < until;
        }
        var endTime = EndOf(item);
        // A timed item counts when it starts before the window's end and either ends after its
        // start or starts inside it. The second test keeps zero-length items, such as a 09:00
        // entry without an end, whose EndOf equals its start.
        return item.Timestamp < day.End && (endTime > day.Start || item.Timestamp >= day.Start);
    }

    /// <summary>
    /// The time an item ends; its start when the end is missing or not after the start.
    /// </summary>
    private static DateTimeOffset EndOf(WorkItem item) =>
        item.End is { } end && end > item.Timestamp ? end : item.Timestamp;

    /// <summary>An all-day event or an appointment running since before today.</summary>
    private static bool StartsBeforeToday(WorkItem item, TodayWindow day) => item.IsAllDay || item.Timestamp < day.Start;

    private static void Describe(TodayEntryViewModel entry, TodayWindow day)
    {
        var item = entry.Row.Item;
        // Refreshed on every rebuild, which is why a change of panel Name triggers one.
        entry.SourceText = entry.Panel.Name;
        switch (entry.Section)
        {
            case TodaySection.Schedule:
                {
                    var end = EndOf(item);
                    // Start is inclusive and end exclusive, so a zero-length item is never current
                    // and becomes past once Now passes it. All-day items are never current or
                    // past.
                    entry.IsCurrent = !item.IsAllDay && item.Timestamp <= day.Now && day.Now < end;
                    entry.IsPast = !item.IsAllDay && !entry.IsCurrent && end < day.Now;
                    // Suppose yesterday 22:00 to today 10:00: the "until" text with 10:00. If it
                    // started yesterday and runs past today: the all-day text. Today 09:00 to
                    // 10:00: a range. Starting today with no end, or ending after today: just the
                    // start time.
                    entry.TimeText = item.IsAllDay
                        ? L.T("Today_AllDay")
                        : item.Timestamp < day.Start
                            ? end < day.End ? L.F("Today_Until", day.LocalTime(end)) : L.T("Today_AllDay")
                            : end > item.Timestamp && end <= day.End
                                ? day.LocalTime(item.Timestamp) + "–" + day.LocalTime(end)
                                : day.LocalTime(item.Timestamp);
                    break;
                }
            case TodaySection.Due:
                // Classify only returns Due when DueDateIn has a value, and an entry's section
                // never changes, so the value is present here.
                var due = item.DueDateIn(day.Zone)!.Value;
                // Strictly earlier only: an item due today is not overdue. Timed items due today
                // show their due time in the window's zone.
                entry.IsOverdue = due < day.Date;
                // Overdue items show their date, items due today "today" or their due time.
                entry.TimeText = entry.IsOverdue
                    ? due.ToString("dd.MM.", System.Globalization.CultureInfo.CurrentCulture)
                    : item.IsDueAllDay ? L.T("Row_Today") : day.LocalTime(item.Due!.Value);
                break;
            default:
                // Arrived entries show their arrival time.
                entry.TimeText = day.LocalTime(item.Timestamp);
                break;
        }
    }

    /// <summary>Periodic timeline refresh (driven by the main window's timer).</summary>
    public void Tick(TimeSpan elapsed, bool appActive)
    {
        // Rebuild once per clock minute so times and the day stay current.
        if (_time.GetUtcNow().ToUnixTimeSeconds() / 60 != _minute)
            Rebuild();

        // Entries only count as seen while this view is shown and the app is active.
        if (!IsShown || !IsVisible || !appActive) return;

        // Read on every counting call and clamped to at least one second, so a zero or negative
        // setting still needs some visible time.
        var after = TimeSpan.FromSeconds(Math.Max(1, _highlight().ClearAfterVisibleSeconds));
        var seen = new List<TodayEntryViewModel>();
        // Rows whose own panel is shown are left out. DistinctBy makes a row's time grow once per
        // tick even when several entries share it.
        foreach (var entry in AllEntries.Where(static e => e.Row.IsNew && !e.Panel.IsShown).DistinctBy(static e => e.Row))
        {
            // VisibleTime lives on the row, so it adds up across ticks and rebuilds. With a
            // five-second setting and two-second ticks, a new row is collected on the third tick,
            // at six seconds.
            entry.Row.VisibleTime += elapsed;
            // Rows are collected first and marked after the loop, so the enumeration of the
            // sections is finished before any panel is called.
            if (entry.Row.VisibleTime >= after) seen.Add(entry);
        }
        // Marked per panel in one call.
        foreach (var group in seen.GroupBy(static e => e.Panel))
            group.Key.MarkSeen(group.Select(static e => e.Row));
    }

    /// <summary>Marks all new entries as seen, panel by panel.</summary>
    [RelayCommand]
    private void MarkAllSeen()
    {
        // ToList finishes the grouping before the first MarkSeen call.
        foreach (var group in AllEntries.Where(static e => e.Row.IsNew)
                     .GroupBy(static e => e.Panel).ToList())
        {
            group.Key.MarkSeen(group.Select(static e => e.Row));
        }
    }

    [RelayCommand]
    public void Open(TodayEntryViewModel? entry)
    {
        if (entry is null) return;
        // Recorded before the panel opens it, so the row stays in Arrived after it turns read,
        // until the day changes.
        _opened.Add(entry.Row);
        entry.Panel.Open(entry.Row);
    }

    [RelayCommand]
    public void OpenInBrowser(TodayEntryViewModel? entry)
    {
        if (entry is null) return;
        // This kind has no separate browser view: open it as usual.
        if (entry.Panel.Kind == ProviderKind.Message) { Open(entry); return; }
        // Message panels went to Open above, which records the row itself.
        _opened.Add(entry.Row);
        entry.Panel.OpenInBrowserCommand.Execute(entry.Row);
    }

    [RelayCommand]
    private void ToggleRead(TodayEntryViewModel? entry)
    {
        if (entry is null) return;
        // Toggling also counts as opened, so an arrival toggled to read stays listed today.
        _opened.Add(entry.Row);
        entry.Panel.ToggleReadCommand.Execute(entry.Row);
    }

    /// <summary>Completes the entry's item through its panel, where the panel supports it.</summary>
    [RelayCommand]
    private void Complete(TodayEntryViewModel? entry)
    {
        // Completing does not record the row as opened.
        if (entry is not null && entry.Panel.CanComplete)
            entry.Panel.CompleteCommand.Execute(entry.Row);
    }

    /// <summary>Asks every visible panel to refresh.</summary>
    [RelayCommand]
    private void Refresh()
    {
        foreach (var panel in _panels.Where(static p => p.IsVisible))
        {
            // No rebuild here: refreshed rows appear at the next rebuild, at the latest on the
            // next minute tick.
            panel.RequestRefresh();
        }
    }

    private void OnPanelsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Subscribe runs first, so panels that were just added are tracked before the rebuild.
        Subscribe();
        Rebuild();
    }

    private void Subscribe()
    {
        // ToList is needed because entries are removed from _subscribed inside the loop.
        foreach (var old in _subscribed.Where(p => !_panels.Contains(p)).ToList())
        {
            old.PropertyChanged -= OnPanelPropertyChanged;
            _subscribed.Remove(old);
        }
        // HashSet.Add returns false for panels already tracked, so each panel gets the handler
        // only once.
        foreach (var panel in _panels.Where(_subscribed.Add))
        {
            panel.PropertyChanged += OnPanelPropertyChanged;
        }
    }

    private void OnPanelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two properties rebuild at once; any other panel change waits for the next
        // minute tick.
        if (e.PropertyName is nameof(PanelViewModel.IsVisible) or nameof(PanelViewModel.Name)) Rebuild();
    }

    public void Dispose()
    {
        _panels.CollectionChanged -= OnPanelsChanged;
        // Detaches from every tracked panel, including ones that may have left the collection
        // since the last Subscribe.
        foreach (var panel in _subscribed) panel.PropertyChanged -= OnPanelPropertyChanged;
        _subscribed.Clear();
    }
}
