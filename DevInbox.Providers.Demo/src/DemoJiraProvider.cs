/*
 * Serves a fixed set of eight in-memory demo tickets through the provider interfaces, with no
 * network access. The constructor builds the tickets once. It picks German or English labels by
 * UiText.IsGerman and sets update times at fixed offsets before the current UTC time. Queries and
 * searches turn tickets into WorkItem values through ToWorkItem, while read-state and worklog
 * calls change the shared ticket list or the worklog list. List access is guarded by _lock, and
 * Find is the common lookup by key, throwing for unknown keys.
 */
using System.Runtime.CompilerServices;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;

namespace DevInbox.Providers.Demo;

/// <summary>
/// Synthetic Jira provider: demo tickets, time progression relative to now.
/// Worklogs land in a memory list. This provider never touches the network.
/// </summary>
public sealed class DemoJiraProvider : ISourceProvider, IReadStateSource, IWorklogSource, ISearchableSource
{
    public const string ProviderId = "demo-jira";

    private sealed record DemoTicket(
        string Key, string Summary, string Status, BadgeKind StatusKind, string Priority,
        string? Assignee, DateTimeOffset Updated, bool InitiallyRead, int? DueInDays = null)
    {
        /// <summary>
        /// Mutable per-ticket read flag, seeded from InitiallyRead and changed by MarkAsReadAsync
        /// and MarkAllAsReadAsync; InitiallyRead itself keeps its starting value.
        /// </summary>
        public bool Read { get; set; } = InitiallyRead;
    }

    private readonly List<DemoTicket> _tickets;
    /// <summary>
    /// Local calendar date captured at construction; ToWorkItem adds DueInDays to it, so due dates
    /// stay fixed even if the provider lives past midnight.
    /// </summary>
    private readonly DateOnly _today;
    private readonly Lock _lock = new();
    /// <summary>
    /// Booked worklogs appended by AddWorklogAsync and kept only in memory.
    /// </summary>
    private readonly List<(string ItemId, DateTimeOffset Started, TimeSpan Duration, string? Comment)> _worklogs = [];

    public DemoJiraProvider(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        _today = DateOnly.FromDateTime(time.GetLocalNow().DateTime);
        // Language is chosen once here, so the status, priority and summary texts stored in the
        // tickets do not follow a later change of UiText.IsGerman.
        bool de = UiText.IsGerman;
        string doing = de ? "In Arbeit" : "In Progress";
        string open = de ? "Offen" : "Open";
        string review = de ? "Im Review" : "In Review";
        string toDo = de ? "Zu erledigen" : "To Do";
        DateTimeOffset now = time.GetUtcNow();
        // Update times are offsets from now, e.g. OPS-412 twelve minutes ago and OPS-377 four days
        // ago; DueInDays 0, 1 and -2 mean due today, tomorrow and two days overdue.
        _tickets =
        [
            new("OPS-412", de ? "Zertifikat für api-gateway erneuern" : "Renew the certificate for api-gateway", doing, BadgeKind.Info, de ? "Hoch" : "High", "Anna Berger", now.AddMinutes(-12), InitiallyRead: true, DueInDays: 0),
            new("DEV-231", de ? "Retry-Logik im Exporter" : "Retry logic in the exporter", review, BadgeKind.Info, de ? "Mittel" : "Medium", "Jonas Weber", now.AddMinutes(-48), InitiallyRead: false),
            new("OPS-419", de ? "Login-Fehler nach Update" : "Login error after update", open, BadgeKind.Error, de ? "Höchste" : "Highest", null, now.AddHours(-2), InitiallyRead: false, DueInDays: 1),
            new("DEV-198", de ? "Build auf .NET 10 umstellen" : "Move the build to .NET 10", doing, BadgeKind.Info, de ? "Mittel" : "Medium", "Lea Hoffmann", now.AddHours(-5), InitiallyRead: true),
            new("DEV-245", de ? "Dunkles Design: Kontrast der Badges" : "Dark theme: contrast of badges", toDo, BadgeKind.Error, de ? "Niedrig" : "Low", "Jonas Weber", now.AddHours(-26), InitiallyRead: true),
            new("OPS-402", de ? "Monitoring-Alarm für Plattenplatz" : "Monitoring alert for disk space", doing, BadgeKind.Info, de ? "Mittel" : "Medium", "Tobias Schulz", now.AddHours(-30), InitiallyRead: true),
            new("DEV-260", de ? "Feed-Panel: OPML-Import" : "Feed panel: OPML import", toDo, BadgeKind.Error, de ? "Niedrig" : "Low", null, now.AddDays(-3), InitiallyRead: true),
            new("OPS-377", de ? "Passwörter der Servicekonten rotieren" : "Rotate the service account passwords", toDo, BadgeKind.Error, de ? "Hoch" : "High", "Anna Berger", now.AddDays(-4), InitiallyRead: true, DueInDays: -2),
        ];
    }

    public string Id => ProviderId;
    public string DisplayName => "Demo-Jira";
    public ProviderKind Kind => ProviderKind.Ticket;
    public FilterSchema FilterSchema => FilterSchema.Ticket;

    public Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Items carry the first configured source id, or "query" when the panel source lists none.
        string sourceId = source.Sources.FirstOrDefault()?.Id ?? "query";
        lock (_lock)
        {
            // Newest update first, materialized inside the lock so the caller gets a snapshot
            // rather than a lazy query over the shared list.
            IReadOnlyList<WorkItem> items = [.. _tickets.OrderByDescending(t => t.Updated).Select(t => ToWorkItem(t, sourceId))];
            return Task.FromResult(new QueryResult(items, []));
        }
    }

    public Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct)
    {
        // Find throws InvalidOperationException for an id that is not a demo ticket key, and the
        // exception escapes synchronously instead of inside the returned task.
        DemoTicket ticket = Find(item.Id);
        var fields = new List<DetailField>
        {
            new("Key", ticket.Key, null),
            new("Status", ticket.Status, null),
            new("Priority", ticket.Priority, null),
            new("Assignee", ticket.Assignee ?? UiText.Pick("Nicht zugewiesen", "Unassigned"), null),
            DetailField.ForDate("Updated", ticket.Updated),
        };
        // Body text is picked per call, so it follows the current UI language even though the
        // ticket fields were fixed at construction.
        string text = UiText.Pick(
            $"Demo-Ticket {ticket.Key}. Mit dem Timer (T) die Zeit erfassen und über „Zeiten buchen …“ als Worklog buchen.",
            $"Demo ticket {ticket.Key}. Track time with the timer (T) and book it as a worklog with \"Book time …\".");
        return Task.FromResult(new ItemDetail(item, fields, null, text));
    }

    public Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct)
        => Task.FromResult(ProviderHealth.Ok);

    public Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        Find(item.Id).Read = read;
        return Task.CompletedTask;
    }

    public Task MarkAllAsReadAsync(PanelSource source, CancellationToken ct)
    {
        lock (_lock)
            _tickets.ForEach(t => t.Read = true);
        return Task.CompletedTask;
    }

    public Task AddWorklogAsync(string itemId, DateTimeOffset started, TimeSpan duration, string? comment, CancellationToken ct)
    {
        _ = Find(itemId); // throws if the ticket is unknown
        lock (_lock)
            _worklogs.Add((itemId, started, duration, comment));
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<WorkItem>> SearchAsync(string query, int maxResults, CancellationToken ct)
    {
        // Queries with fewer than three characters after trimming return nothing, e.g. " ab "
        // trims to "ab" and yields an empty list.
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 3)
            return Task.FromResult<IReadOnlyList<WorkItem>>([]);
        lock (_lock)
        {
            // Matches the trimmed query case-insensitively against key or summary in list order,
            // not by update time, and stops after maxResults hits; a maxResults of zero yields an
            // empty list.
            IReadOnlyList<WorkItem> items =
            [
                .. _tickets
                    .Where(t => t.Key.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)
                                || t.Summary.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
                    .Take(maxResults)
                    .Select(t => ToWorkItem(t, "search")),
            ];
            return Task.FromResult(items);
        }
    }

    private WorkItem ToWorkItem(DemoTicket t, string sourceId)
    {
        // The item id is the ticket key, which Find later matches in detail, read-state and
        // worklog calls.
        return new WorkItem(ProviderId, sourceId, t.Key, $"{t.Key} {t.Summary}", t.Updated,
            t.Assignee ?? UiText.Pick("Nicht zugewiesen", "Unassigned"),
            $"https://jira.example.com/browse/{t.Key}",
            t.Read, [new Badge(t.Status, t.StatusKind, "Status")])
        {
            Preview = string.Join(" · ", t.Status, t.Priority, t.Assignee ?? UiText.Pick("nicht zugewiesen", "unassigned")),
            SourceName = t.Key.Split('-')[0],
            SearchText = $"{t.Key} {t.Summary}",
            Due = t.DueInDays is { } d ? WorkItem.AllDayDue(_today.AddDays(d)) : null,
            IsDueAllDay = true,
        };
    }

    private DemoTicket Find(string key)
    {
        // Key comparison is ordinal and case-sensitive, so "ops-412" is not found.
        lock (_lock)
            return _tickets.Find(t => t.Key == key) ?? throw new InvalidOperationException("Demo ticket not found.");
    }
}
