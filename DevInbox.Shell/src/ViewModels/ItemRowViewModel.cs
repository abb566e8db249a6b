using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Shell.Infrastructure;

namespace DevInbox.Shell.ViewModels;

/// <summary>
/// Presentation of one work item in a column: the raw item, its read and new state and the time tracking on the row.
/// </summary>
public sealed partial class ItemRowViewModel : ObservableObject
{
    /// <summary>
    /// Replacing Item raises change notifications only for these derived properties. A new property
    /// that reads Item must be listed here, or the view keeps its old value.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(Author), nameof(TimeText),
         nameof(Badges), nameof(HasAttachments), nameof(ToolTip), nameof(Timestamp), nameof(Quote))]
    private WorkItem _item;

    [ObservableProperty]
    private bool _isRead;

    [ObservableProperty]
    private bool _isNew;

    [ObservableProperty]
    private bool _isChanged;

    /// <summary>The short emphasis on the first appearance of a new row.</summary>
    [ObservableProperty]
    private bool _justArrived;

    /// <summary>Whether time can be tracked on this row.</summary>
    [ObservableProperty]
    private bool _canTrackTime;

    /// <summary>Whether the timer on this row is running right now.</summary>
    [ObservableProperty]
    private bool _isTimerRunning;

    /// <summary>The tracked time shown on this row; empty until it is set.</summary>
    [ObservableProperty]
    private string _timerText = string.Empty;

    public ItemRowViewModel(WorkItem item, ProviderKind kind)
    {
        // Backing fields are set directly, so construction raises no notifications, and the new
        // state stays cleared until SetNew.
        _item   = item;
        _isRead = item.IsRead;
        Kind    = kind;
    }

    /// <summary>The provider family, which decides about columns and row layout.</summary>
    public ProviderKind Kind { get; }

    public string                  Id             => Item.Id;
    public string                  Title          => Item.Title;
    public string                  Author         => Item.Author;
    public DateTimeOffset          Timestamp      => Item.Timestamp;
    public IReadOnlyList<Badge>    Badges         => Item.Badges;
    public bool                    HasAttachments => Item.HasAttachments;
    public QuoteInfo?              Quote          => Item.Quote;

    /// <summary>
    /// The time shown on the right edge. For a calendar appointment, the calendar's language, not the tense of a
    /// message's arrival ("now", "tomorrow", "Tu").
    /// </summary>
    public string TimeText => Kind switch
    {
        ProviderKind.Calendar     => FormatAppointment(Item, DateTimeOffset.Now),
        ProviderKind.Feed         => string.Empty,
        _                         => FormatTime(Item.Timestamp, DateTimeOffset.Now),
    };

    /// <summary>
    /// The tooltip: the row's fields that depend on the provider, one per line, empty ones skipped.
    /// </summary>
    public string ToolTip => Kind switch
    {
        ProviderKind.Feed         => Join(Item.Title, Item.Url, Item.SourceName),
        ProviderKind.Quote        => Join(Item.Author, Item.Quote?.PriceWithCurrency, Item.Quote?.ChangeText,
                                       Join(Item.SourceName, TimeText).Replace(Environment.NewLine, " · ",
                                           StringComparison.Ordinal)),
        ProviderKind.Ticket       => Join(Item.Author, Item.Preview),
        ProviderKind.Calendar     => Join(Item.Title, FormatAppointmentRange(Item), Item.Preview, Item.SourceName),
        _                         => Join(Item.Author, Item.SourceName, Item.Preview),
    };

    /// <summary>How long the row has been visible; reset together with its new state.</summary>
    internal TimeSpan VisibleTime { get; set; }

    /// <summary>Applies the assessed new state to the row.</summary>
    internal void SetNew(NewState state, bool animate)
    {
        // Changed also counts as new. IsNew must be set before JustArrived, which reads it.
        IsNew         = state != NewState.None;
        IsChanged     = state == NewState.Changed;
        VisibleTime   = TimeSpan.Zero;
        JustArrived   = animate && IsNew;
    }

    internal void ClearNew()
    {
        IsNew       = false;
        IsChanged   = false;
        JustArrived = false;
        VisibleTime = TimeSpan.Zero;
    }

    internal void Update(WorkItem item)
    {
        // The read state follows the item and replaces any local one; the new state is left alone.
        Item    = item;
        IsRead  = item.IsRead;
    }

    /// <summary>Time today, the date within the current year, otherwise the date with the year.</summary>
    internal static string FormatTime(DateTimeOffset timestamp, DateTimeOffset now)
    {
        var local = timestamp.ToLocalTime();
        var today = now.ToLocalTime();
        var culture = CultureInfo.CurrentCulture;

        // In custom formats ':' becomes the culture's time separator while '.' stays literal. A
        // future day outside today is treated like a past one.
        return local.Date == today.Date ? local.ToString("HH:mm", culture)
             : local.Year != today.Year ? local.ToString("dd.MM.yy", culture)
             :                            local.ToString("dd.MM.", culture);
    }

    /// <summary>
    /// The time of an appointment. One that is going on now says "now" for as long as it lasts, although its start
    /// lies in the past.
    /// </summary>
    internal static string FormatAppointment(WorkItem item, DateTimeOffset now)
    {
        var culture = CultureInfo.CurrentCulture;
        // Compares instants with the start inclusive and End exclusive. Without an End, a started
        // appointment falls through to the day logic.
        if (item.Timestamp <= now && item.End is { } end && end > now)
        {
            return L.T("Row_Now");
        }

        var local = item.Timestamp.ToLocalTime();
        // Counts whole local calendar days from today to the start, so a past start gives zero or
        // less. Timed: zero or less shows only the clock, 1 shows "tomorrow", 2 to 6 the weekday
        // abbreviation, 7 or more day and month. Three days ahead at 09:30 gives the weekday plus
        // "09:30".
        var day   = local.Date - now.ToLocalTime().Date;
        var date = item.IsAllDay
            ? day.Days switch { <= 0 => L.T("Row_Today"), 1 => L.T("Row_Tomorrow"), < 7 => local.ToString("ddd", culture), _ => local.ToString("dd.MM.", culture) }
            : day.Days switch { <= 0 => (string?) null, 1 => L.T("Row_Tomorrow"), < 7 => local.ToString("ddd", culture), _ => local.ToString("dd.MM.", culture) };

        if (item.IsAllDay)
        {
            return date ?? L.T("Row_Today");
        }

        var time = local.ToString("HH:mm", culture);
        return date is null ? time : $"{date} {time}";
    }

    /// <summary>The tooltip range of an appointment: weekday and day plus clock times, the end only where it lies after the start.</summary>
    internal static string FormatAppointmentRange(WorkItem item)
    {
        var culture = CultureInfo.CurrentCulture;
        var start   = item.Timestamp.ToLocalTime();
        if (item.IsAllDay)
        {
            // An all-day End counts as exclusive, so the last day is End's local date minus one. A
            // Monday start with End at Wednesday 00:00 lasts through Tuesday, and an End on or
            // before the start day gives a single day.
            var last = item.End is { } allDayEnd      ? allDayEnd.ToLocalTime().Date > start.Date
                                                           ? allDayEnd.ToLocalTime().Date.AddDays(-1)
                                                           : start.Date
                     :                             start.Date;
            return last <= start.Date
                 ? start.ToString("ddd, dd.MM.", culture)
                 : $"{start.ToString("ddd, dd.MM.", culture)} – {last.ToString("ddd, dd.MM.", culture)}";
        }
        if (item.End is not { } rangeEnd || rangeEnd <= item.Timestamp)
        {
            return start.ToString("ddd, dd.MM. HH:mm", culture);
        }

        var end = rangeEnd.ToLocalTime();
        // On the same local day only the end clock follows, after an unspaced dash.
        return end.Date == start.Date
             ? $"{start.ToString("ddd, dd.MM. HH:mm", culture)}–{end.ToString("HH:mm", culture)}"
             : $"{start.ToString("ddd, dd.MM. HH:mm", culture)} – {end.ToString("ddd, dd.MM. HH:mm", culture)}";
    }

    /// <summary>
    /// Null, empty and whitespace-only parts are dropped, so missing quote fields or an empty
    /// TimeText leave no blank lines.
    /// </summary>
    private static string Join(params string[] parts) =>
        string.Join(Environment.NewLine, parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>Title and time, so that a screen reader reads the item usefully in a list.</summary>
    public override string ToString() => L.F("Row_Accessible", Title, TimeText);
}
