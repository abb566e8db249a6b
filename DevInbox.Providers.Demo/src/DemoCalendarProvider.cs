using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;

namespace DevInbox.Providers.Demo;

/// <summary>
/// Demo calendar provider for the demo calendar panel: a few appointments around the moment the
/// provider was built (one running, one later today, an all-day one, some in the next days), so
/// the panel and the Today schedule have rows. Never touches the network.
/// </summary>
public sealed class DemoCalendarProvider : ISourceProvider
{
    public const string ProviderId = "demo-calendar";

    private sealed record DemoAppointment(string Id, string Summary, DateTimeOffset Start, DateTimeOffset End, bool IsAllDay, string? Location);

    private readonly List<DemoAppointment> _appointments;

    public DemoCalendarProvider(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        // Fixed once, like DemoJiraProvider, so a refresh does not move the appointments.
        var now = time.GetUtcNow();
        var hour = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerHour));
        // An all-day appointment spans its local calendar day, midnight at offset zero (WorkItem.AllDayDue).
        var today = WorkItem.AllDayDue(DateOnly.FromDateTime(time.GetLocalNow().DateTime));
        _appointments =
        [
            new("1", UiText.Pick("Sprintplanung", "Sprint planning"), hour, hour.AddHours(1), false, UiText.Pick("Raum Elbe", "Room Elbe")),
            new("2", UiText.Pick("Code-Review Exporter", "Code review exporter"), hour.AddHours(2), hour.AddHours(2.5), false, "Teams"),
            new("3", "Release 2.4", today, today.AddDays(1), true, null),
            new("4", UiText.Pick("1:1 mit Anna", "1:1 with Anna"), hour.AddDays(1).AddHours(1), hour.AddDays(1).AddHours(1.5), false, "Teams"),
            new("5", UiText.Pick("Architektur-Board", "Architecture board"), hour.AddDays(3), hour.AddDays(3).AddHours(2), false, UiText.Pick("Raum Alster", "Room Alster")),
        ];
    }

    public string Id => ProviderId;
    public string DisplayName => UiText.Pick("Demo-Kalender", "Demo calendar");
    public ProviderKind Kind => ProviderKind.Calendar;
    public FilterSchema FilterSchema => FilterSchema.Calendar;

    public Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        // As in CalendarProvider: soonest first, a calendar badge only when several calendars merge.
        var showSourceBadge = source.Sources.Count > 1;
        var items = source.Sources
            .SelectMany(s => _appointments.Select(a => ToWorkItem(a, s, showSourceBadge)))
            .OrderBy(i => i.Timestamp)
            .Take(source.MaxItems)
            .ToList();
        return Task.FromResult(new QueryResult(items, []));
    }

    public Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        var a = _appointments.Find(a => item.Id.EndsWith(":" + a.Id, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Demo appointment not found.");
        var fields = new List<DetailField>
        {
            DetailField.ForDate("Start", a.Start, a.IsAllDay),
            DetailField.ForDate("End", a.IsAllDay ? a.End.AddDays(-1) : a.End, a.IsAllDay),
        };
        if (a.Location is not null)
            fields.Add(new DetailField("Location", a.Location));
        if (item.SourceName is not null)
            fields.Add(new DetailField("Calendar", item.SourceName));
        return Task.FromResult(new ItemDetail(item, fields, null, string.Empty));
    }

    public Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct) =>
        Task.FromResult(ProviderHealth.Ok);

    /// <summary>Calendar rows have no read state, so they count as read.</summary>
    private static WorkItem ToWorkItem(DemoAppointment a, SourceRef source, bool showSourceBadge) =>
        new(ProviderId, source.Id, source.Id + ":" + a.Id, a.Summary, a.Start, null, null, true,
            showSourceBadge ? [new Badge(source.Name, BadgeKind.Neutral)] : [])
        {
            End = a.End,
            IsAllDay = a.IsAllDay,
            SourceName = source.Name,
            Preview = a.Location,
            SearchText = a.Location,
        };
}
