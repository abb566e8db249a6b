using System.Globalization;
using DevInbox.Shell.Infrastructure;

namespace DevInbox.Shell.ViewModels;

/// <summary>One bar in the statistics view — a label, how long it took, and
/// its length relative to the biggest bar in the same chart.</summary>
public sealed record TimeStatsBar(string Label, string Detail, TimeSpan Total, double Percent)
{
    /// <summary>"1:20" / "0:45" — without the unit rows read as a clock.</summary>
    public string TotalText => TimeTracker.Format(Total, hideZero: false);
}

/// <summary>
/// What the "Statistics" view shows: which tickets the recorded time belongs
/// to, and how the days break down.
///
/// It only aggregates <see cref="TimeEntry"/> — no provider refresh and no
/// dialog — so switching to the view costs nothing.
/// </summary>
public sealed class TimeStatsViewModel
{
    public TimeStatsViewModel(IEnumerable<TimeEntry> entries, DateTimeOffset now,
        Func<TimeEntry, string?> titleOf, Func<TimeEntry, string?> sourceOf)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var all = entries.ToList();

        // Grouping includes provider and account, so equal item ids from different accounts stay
        // separate tickets.
        var tickets = all
            .GroupBy(e => (e.ProviderId, e.AccountId, e.ItemId))
            .Select(g =>
            {
                var first = g.First();
                var title = titleOf(first);
                // The id is only prepended when the title doesn't already start with it: "ABC-1"
                // with "Fix login" gives "ABC-1 Fix login", while "ABC-1 Fix" stays as is.
                var name = title is null
                    ? first.ItemId
                    : title.StartsWith(first.ItemId, StringComparison.Ordinal)
                        ? title
                        : first.ItemId + " " + title;
                var detail = L.F("Stats_Sessions", g.Count()) + (sourceOf(first) is { } src ? " · " + src : string.Empty);
                // Every duration uses the same now, so ticket, day and overall totals stay
                // consistent with each other.
                return (Name: name, Detail: detail, Time: Sum(g, now));
            })
            .OrderByDescending(t => t.Time)
            .ToList();
        Tickets = Bars(tickets);

        // The local day a session is grouped under is the day it STARTED —
        // a session running past midnight is not counted twice.
        var days = all
            .GroupBy(e => e.Start.ToLocalTime().Date)
            .OrderBy(g => g.Key)
            .Select(g => (Name: g.Key.ToString("ddd, dd.MM.", CultureInfo.CurrentCulture),
                          Detail: L.F("Stats_Tickets", g.Select(e => (e.ProviderId, e.AccountId, e.ItemId)).Distinct().Count()),
                          Time: Sum(g, now)))
            .ToList();
        Days = Bars(days);

        // Sums all entries, so it equals both the ticket total and the day total.
        var total = Sum(all, now);
        TotalText = TimeTracker.Format(total, hideZero: false);
        SummaryText = L.F("Stats_Summary", TotalText, tickets.Count, days.Count);
        IncludesRunning = all.Any(e => e.IsRunning);
    }

    public IReadOnlyList<TimeStatsBar> Tickets { get; }
    public IReadOnlyList<TimeStatsBar> Days { get; }
    public string TotalText { get; }
    public string SummaryText { get; }

    /// <summary>
    /// At least one running session is included — the total already counts
    /// time that has not fully "happened" yet, which matters on
    /// "Today's remaining time".
    /// </summary>
    public bool IncludesRunning { get; }

    /// <summary>No time in this view — nothing to show at all (not even an
    /// empty chart).</summary>
    public bool IsEmpty => Tickets.Count == 0;

    private static TimeSpan Sum(IEnumerable<TimeEntry> entries, DateTimeOffset now) =>
        entries.Aggregate(TimeSpan.Zero, (sum, e) => sum + e.Duration(now));

    /// <summary>Bar width relative to the longest bar.</summary>
    private static List<TimeStatsBar> Bars(List<(string Name, string Detail, TimeSpan Total)> rows)
    {
        // With no rows, or only zero totals, every bar gets 0 rather than dividing by zero. Totals
        // of 2h and 30m give 100 and 25.
        var max = rows.Count == 0 ? TimeSpan.Zero : rows.Max(r => r.Total);
        return rows.Select(r => new TimeStatsBar(r.Name, r.Detail, r.Total,
            max > TimeSpan.Zero ? 100.0 * r.Total.Ticks / max.Ticks : 0)).ToList();
    }
}
