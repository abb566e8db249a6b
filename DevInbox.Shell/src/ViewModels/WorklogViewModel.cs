/*
 * Holds the view models for a dialog where tracked work blocks are checked, edited and then booked
 * or thrown away. Each row keeps its start, duration and comment as editable text and parses that
 * text each time a value is read. The dialog sorts rows by start and groups them into days, and it
 * listens to every row so that totals and the changes flag stay current. Booking first saves all
 * edited rows through the save callback, then books the selected rows one at a time and removes
 * each one that succeeds, while IsBusy keeps every command disabled.
 */
using System.Collections.ObjectModel;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DevInbox.Shell.Infrastructure;

namespace DevInbox.Shell.ViewModels;

/// <summary>One tracked block the user still has to book, editable before it leaves the local tracker.</summary>
public sealed partial class WorklogRowViewModel : ObservableObject
{
    private readonly DateTimeOffset _originalStart;

    /// <summary>The text the start time started out as. A start time the user never touched keeps
    /// its seconds when the dialog books it; one they typed is rounded to the minute on purpose.</summary>
    private readonly string _originalStartText;

    public WorklogRowViewModel(string providerId, string accountId, string itemId, string title,
        string sourceName, DateTimeOffset started, TimeSpan tracked, IReadOnlyList<string> entryIds,
        string? comment = null)
    {
        ProviderId = providerId;
        AccountId = accountId;
        ItemId = itemId;
        Title = title;
        SourceName = sourceName;
        // Kept in local time, so Day and the start text follow the user's local calendar and
        // clock.
        _originalStart = started.ToLocalTime();
        Tracked = tracked;
        EntryIds = entryIds;
        _comment = comment ?? string.Empty;
        _originalStartText = _originalStart.ToString("HH:mm", CultureInfo.InvariantCulture);
        _startText = _originalStartText;
        // Rounds up to whole minutes with a floor of one, so 20 seconds becomes 1 minute and 90.2
        // minutes becomes 91. This matches the one-minute lower bound in TryParseDuration.
        _durationText = TimeTracker.Format(TimeSpan.FromMinutes(Math.Max(1, Math.Ceiling(tracked.TotalMinutes))));
    }

    public string ProviderId { get; }
    public string AccountId { get; }
    public string ItemId { get; }
    public string Title { get; }
    public string SourceName { get; }

    /// <summary>The day the block belongs to, for grouping.</summary>
    public DateTime Day => _originalStart.Date;

    /// <summary>When the booking will say the work started — begin here, not at the trailing edge.</summary>
    public DateTimeOffset Started
    {
        get
        {
            // Text the user never changed gives back the exact original start, seconds included.
            // Text that cannot be parsed also falls back to it, so reading Started never throws.
            if (StartText == _originalStartText || !TryParseStart(StartText, out TimeOnly time))
            {
                return _originalStart;
            }

            // The typed time goes onto the block's own local day. The offset is looked up for that
            // local time, so a day with a daylight-saving change gets the offset in force at that
            // hour.
            DateTime local = Day + time.ToTimeSpan();
            return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
        }
    }

    /// <summary>The tracked time as it was — the duration field falls back to this when it reads nonsense.</summary>
    public TimeSpan Tracked { get; }

    /// <summary>The local runs this block is made of.</summary>
    public IReadOnlyList<string> EntryIds { get; }
    /// <summary>
    /// Puts ItemId in front unless Title already starts with it, so "X-1 Fix" is not shown as "X-1
    /// X-1 Fix".
    /// </summary>
    public string Heading => Title is not null
        ? (!Title.StartsWith(ItemId, StringComparison.Ordinal) ? $"{ItemId} {Title}" : Title)
        : ItemId;
    /// <summary>
    /// The end time uses the edited duration while it parses and the tracked time otherwise. The
    /// second argument to Format is true only for blocks shorter than a minute.
    /// </summary>
    public string WhenText => $"{Started.ToString("HH:mm", CultureInfo.CurrentCulture)}–" +
        $"{(Started + (IsDurationValid ? Duration : Tracked)).ToString("HH:mm", CultureInfo.CurrentCulture)} · " +
        L.F("Worklog_Tracked", TimeTracker.Format(Tracked, Tracked < TimeSpan.FromMinutes(1)));

    /// <summary>
    /// Rows start selected, so Book and Discard act on every row until the user unticks some.
    /// </summary>
    public bool IsSelected { get => field; set => SetProperty(ref field, value); } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStartValid), nameof(Started), nameof(WhenText))]
    private string _startText;

    /// <summary><c>1h30m</c>, <c>90m</c> and <c>1:30</c> all mean an hour and a half — the textbox speaks the way a timesheet does.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDurationValid), nameof(Duration), nameof(WhenText))]
    private string _durationText;

    /// <summary>
    /// Both checks run the full parser again on each read, and Duration does the same.
    /// </summary>
    public bool IsStartValid => TryParseStart(StartText, out _);
    public bool IsDurationValid => TryParseDuration(DurationText, out _);
    public bool IsValid => IsStartValid && IsDurationValid;

    public TimeSpan Duration => TryParseDuration(DurationText, out TimeSpan duration) ? duration : TimeSpan.Zero;

    /// <summary>
    /// Accepts "9:30", "09.30", "0930", "930" and "9". For example, "930" becomes "0930", which
    /// matches "HHmm" and gives 09:30. Null or blank text fails.
    /// </summary>
    internal static bool TryParseStart(string? text, out TimeOnly time)
    {
        string clean = (text ?? string.Empty).Trim();
        // No format reads three bare digits ("Hmm" would give H the "93" of "930"), so they get
        // the leading zero of "HHmm".
        if (clean.Length == 3 && clean.All(char.IsAsciiDigit))
        {
            clean = "0" + clean;
        }

        return TimeOnly.TryParseExact(clean, StartFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
    }

    /// <summary>
    /// "%H" takes a bare hour ("9" is 09:00); a lone "H" would be read as a standard format and
    /// throw. Three digits are read as "HHmm" ("930" is 09:30).
    /// </summary>
    private static readonly string[] StartFormats = ["H:mm", "HH:mm", "H.mm", "HH.mm", "HHmm", "%H"];

    /// <summary>
    /// Reads three shapes: "h:mm", bare minutes, and hours and/or minutes marked with h and m.
    /// "1:30", "90", "1,5h" and "1h30m" all give 90 minutes.
    /// </summary>
    internal static bool TryParseDuration(string? text, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        // Lower-casing and dropping spaces lets "1 H 30 M" read the same as "1h30m".
        string clean = (text ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty, StringComparison.Ordinal);
        if (clean.Length == 0)
        {
            return false;
        }

        if (clean.Contains(':', StringComparison.Ordinal))
        {
            string[] parts = clean.Split(':');
            // Needs exactly one colon and minutes below 60. Otherwise duration stays zero and
            // fails the range check at the end.
            if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int hours)
                && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int minutes) && minutes < 60)
            {
                duration = new TimeSpan(hours, minutes, 0);
            }
        }
        else if (int.TryParse(clean, NumberStyles.None, CultureInfo.InvariantCulture, out int bareMinutes))
        {
            duration = TimeSpan.FromMinutes(bareMinutes);
        }
        else
        {
            double hours = 0;
            int minutes = 0;
            string rest = clean;
            int mark = rest.IndexOf('h', StringComparison.Ordinal);
            // Hours count only when the 'h' has a number before it. In "h30m" the whole text stays
            // in rest and the minute parse rejects it.
            if (mark > 0)
            {
                // A decimal comma is read as a point, so "1,5h" is an hour and a half.
                if (!double.TryParse(rest[..mark].Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out hours))
                {
                    return false;
                }
                rest = rest[(mark + 1)..];
            }

            if (rest.Length > 0)
            {
                // Whatever follows the hours must be a whole number followed by 'm'. "1h" leaves
                // nothing to check and counts as an hour.
                if (!rest.EndsWith('m') || !int.TryParse(rest[..^1], NumberStyles.None, CultureInfo.InvariantCulture, out minutes))
                {
                    return false;
                }
            }
            else if (mark <= 0)
            {
                return false;
            }

            duration = TimeSpan.FromHours(hours) + TimeSpan.FromMinutes(minutes);
        }

        // Rounds to whole minutes before the range check, so "0.01h" (0.6 minutes) becomes 1
        // minute. Anything from 1 minute to 24 hours passes, and "25h" fails.
        duration = TimeSpan.FromMinutes(Math.Round(duration.TotalMinutes));
        return duration >= TimeSpan.FromMinutes(1) && duration <= TimeSpan.FromHours(24);
    }

    [ObservableProperty]
    private string _comment;

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    private bool _isBooked;

    [ObservableProperty]
    private bool _isDirty;

    /// <summary>
    /// The constructor fills the backing fields directly, so a new row starts clean. Only later
    /// edits to start, duration or comment mark it for saving.
    /// </summary>
    partial void OnStartTextChanged(string value) => IsDirty = true;

    partial void OnDurationTextChanged(string value) => IsDirty = true;

    partial void OnCommentChanged(string value) => IsDirty = true;
}

/// <summary>One day of tracked work, with the total worked that day.</summary>
public sealed class WorklogDayViewModel : ObservableObject
{
    public WorklogDayViewModel(DateTime day)
    {
        Day = day;
        // Adding or removing rows changes the day total. Duration edits arrive through Refresh,
        // which the dialog calls.
        Rows.CollectionChanged += (_, _) => OnPropertyChanged(nameof(TotalText));
    }

    public DateTime Day { get; }
    public ObservableCollection<WorklogRowViewModel> Rows { get; } = [];
    public string Header => Day.ToString("dddd, dd.MM.yyyy", CultureInfo.CurrentCulture);
    /// <summary>
    /// Durations that do not parse add zero.
    /// </summary>
    public string TotalText => TimeTracker.Format(Rows.Aggregate(TimeSpan.Zero, (sum, r) => sum + r.Duration));

    internal void Refresh() => OnPropertyChanged(nameof(TotalText));
}

/// <summary>The dialog where the day's tracked work gets booked before it touches a tracker.</summary>
public sealed partial class WorklogDialogViewModel : ObservableObject
{
    private readonly Func<WorklogRowViewModel, Task> _book;
    private readonly Action<WorklogRowViewModel> _discard;
    private readonly Action<WorklogRowViewModel> _save;

    public WorklogDialogViewModel(IReadOnlyList<WorklogRowViewModel> rows, Func<WorklogRowViewModel, Task> book,
        Action<WorklogRowViewModel> discard, Action<WorklogRowViewModel> save, string runningNote)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // Rows are sorted before grouping, so days and the rows inside each day appear in start
        // order.
        Rows = new ObservableCollection<WorklogRowViewModel>(rows.OrderBy(r => r.Started));
        _book = book;
        _discard = discard;
        _save = save;
        RunningNote = runningNote;

        foreach (IGrouping<DateTime, WorklogRowViewModel> group in Rows.GroupBy(r => r.Day))
        {
            var day = new WorklogDayViewModel(group.Key);
            foreach (WorklogRowViewModel row in group)
            {
                day.Rows.Add(row);
                // The handler captures its own day, so an edit refreshes only that day's total.
                row.PropertyChanged += (_, e) => OnRowChanged(day, e);
            }

            Days.Add(day);
        }
    }

    public ObservableCollection<WorklogRowViewModel> Rows { get; }
    public ObservableCollection<WorklogDayViewModel> Days { get; } = [];

    public string? RunningNote { get; }
    public bool IsEmpty => Rows.Count == 0;

    public bool HasChanges => Rows.Any(r => r.IsDirty);
    /// <summary>
    /// Shows two figures: the total of all rows and the total of the rows still selected and not
    /// yet booked.
    /// </summary>
    public string TotalText => L.F("Worklog_Total", TimeTracker.Format(Rows.Aggregate(TimeSpan.Zero, (sum, r) => sum + r.Duration)),
        TimeTracker.Format(Rows.Where(r => r.IsSelected && !r.IsBooked).Aggregate(TimeSpan.Zero, (sum, r) => sum + r.Duration)));

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BookCommand), nameof(DiscardCommand), nameof(DeleteRowCommand), nameof(SaveCommand))]
    private bool _isBusy;

    private bool CanAct() => !IsBusy;

    /// <summary>
    /// Any row change refreshes the dialog total. Only duration edits refresh the day total, and
    /// only IsDirty changes affect HasChanges.
    /// </summary>
    private void OnRowChanged(WorklogDayViewModel day, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WorklogRowViewModel.DurationText))
        {
            day.Refresh();
        }

        if (e.PropertyName == nameof(WorklogRowViewModel.IsDirty))
        {
            OnPropertyChanged(nameof(HasChanges));
        }

        OnPropertyChanged(nameof(TotalText));
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private void Save() => TrySave();

    /// <summary>Writes the edited rows back to the local tracker — all of them, so that a
    /// failed booking cannot start half way through a saved batch.</summary>
    public bool TrySave()
    {
        // If any edited row is invalid, nothing is saved. All edited rows reach the tracker
        // together or none of them do.
        List<WorklogRowViewModel> dirty = Rows.Where(r => r.IsDirty).ToList();
        if (dirty.Any(r => !r.IsValid))
        {
            Message = L.T("Worklog_DurationInvalid");
            return false;
        }

        foreach (WorklogRowViewModel row in dirty)
        {
            _save(row);
            // Clearing the flag fires OnRowChanged, which updates HasChanges.
            row.IsDirty = false;
        }

        // No message is shown when there was nothing to save.
        Message = dirty.Count == 0 ? null : L.F("Worklog_Saved", dirty.Count);
        return true;
    }

    [ObservableProperty]
    private string? _message;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task Book()
    {
        // Saving first means _book sees the edited values. A validation failure stops the method
        // before any row is booked.
        if (!TrySave())
        {
            return;
        }

        // Copied to a list because RemoveRow changes Rows while the loop runs.
        List<WorklogRowViewModel> selected = Rows.Where(r => r.IsSelected && !r.IsBooked).ToList();
        IsBusy = true;
        Message = null;
        int failed = 0;
        try
        {
            foreach (WorklogRowViewModel row in selected)
            {
                row.Status = L.T("Worklog_Booking");
                try
                {
                    // Rows are booked one after another. A failure is counted, shown on that row,
                    // and the loop moves on to the next row.
                    await _book(row);
                    row.IsBooked = true;
                    RemoveRow(row);
                }
                catch (Exception ex)
                {
                    failed++;
                    row.Status = "⚠ " + ex.Message;
                }
            }
        }
        finally
        {
            // Always re-enables the commands, even if the loop ends early.
            IsBusy = false;
        }
        // For example, 5 selected with 2 failures reports 3 booked and 2 failed.
        Message = failed == 0 ? L.F("Worklog_BookedAll", selected.Count)
            : L.F("Worklog_BookedSome", selected.Count - failed, failed);
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private void DeleteRow(WorklogRowViewModel? row)
    {
        // Ignores null and rows already gone, so the discard callback runs at most once per row.
        if (row is null || !Rows.Contains(row))
        {
            return;
        }

        _discard(row);
        RemoveRow(row);
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private void Discard()
    {
        // Copied first because RemoveRow changes Rows during the loop.
        foreach (WorklogRowViewModel row in Rows.Where(r => r.IsSelected).ToList())
        {
            _discard(row);
            RemoveRow(row);
        }
    }

    /// <summary>
    /// Removes the row from the flat list and from its day, and drops the day once it is empty. The
    /// dialog's computed properties are raised by hand because nothing else signals them when a row
    /// goes away.
    /// </summary>
    private void RemoveRow(WorklogRowViewModel row)
    {
        Rows.Remove(row);
        WorklogDayViewModel? day = Days.FirstOrDefault(d => d.Rows.Contains(row));
        if (day is not null)
        {
            day.Rows.Remove(row);
            if (day.Rows.Count == 0)
            {
                Days.Remove(day);
            }
        }

        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(TotalText));
    }
}
