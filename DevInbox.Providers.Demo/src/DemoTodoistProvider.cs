/*
 * Exposes the tasks in a DemoDataStore as ticket work items. The query merges the tasks of every
 * source address, sorts them by creation time with the newest first, and caps them at MaxItems.
 * Read state lives on each task. Marking all as read flags every task of each address in the
 * panel. Completing a task removes it from the store, so it is missing from the next query. Badges
 * and detail fields share one priority label scheme, and due dates are reduced to a calendar day.
 */
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;

namespace DevInbox.Providers.Demo;

/// <summary>
/// Demo Todoist provider: one task panel backed by the store.
/// Implements IReadStateSource + ICompletableSource — never
/// IDeletableSource, so Todoist tasks have no trash.
/// </summary>
public sealed class DemoTodoistProvider : ISourceProvider, IReadStateSource,
    ICompletableSource, IChangeNotifier
{
    public const string ProviderId = "demo-todoist";

    private readonly DemoDataStore _store;

    public DemoTodoistProvider(DemoDataStore store) => _store = store;

    public string Id => ProviderId;
    public string DisplayName => "Demo-Todoist";
    public ProviderKind Kind => ProviderKind.Ticket;
    public FilterSchema FilterSchema => FilterSchema.Ticket;

    public Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);

        // ProjectId becomes the item's SourceId and ProjectName becomes its SourceName.
        var items = source.Sources
            .SelectMany(s => _store.Tasks(s.Address).Select(ToWorkItem))
            .OrderByDescending(i => i.Timestamp)
            .Take(source.MaxItems)
            .ToList();

        return Task.FromResult(new QueryResult(items, []));
    }

    public Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct) =>
        Task.FromResult(ToDetail(Find(item), item));

    public Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct) =>
        Task.FromResult(ProviderHealth.Ok);

    public Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct)
    {
        Find(item).Read = read;
        return Task.CompletedTask;
    }

    public Task MarkAllAsReadAsync(PanelSource source, CancellationToken ct)
    {
        // This walks the store directly rather than through Find, so it never throws for a missing
        // task. It also covers tasks beyond MaxItems that the panel does not show.
        foreach (var ps in source.Sources)
            foreach (var t in _store.Tasks(ps.Address))
                t.Read = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// No demo task is reported as recurring, whatever its data.
    /// </summary>
    public bool IsRecurring(WorkItem item) => false;

    public Task CompleteAsync(WorkItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The task is removed by Id without calling Find.
        _store.RemoveTask(item.Id);
        return Task.CompletedTask;
    }

    internal void RaiseChanged(string panelId) =>
        SourcesChanged?.Invoke(this, new SourceChangedEventArgs(panelId));

    public event EventHandler<SourceChangedEventArgs>? SourcesChanged;

    /// <summary>
    /// The Url is built only from the task Id.
    /// </summary>
    private static WorkItem ToWorkItem(DemoTask t) => new(
        ProviderId, t.ProjectId, t.Id, t.Title, t.Created,
        Author: null,
        Url: $"https://todoist.com/app/task/{t.Id}",
        IsRead: t.Read,
        Badges: PriorityBadges(t.Priority))
    {
        Preview = t.Description,
        Due = t.DueDate is { } d ? WorkItem.AllDayDue(DateOnly.FromDateTime(d.DateTime)) : null,
        IsDueAllDay = true,
        SourceName = t.ProjectName,
    };

    private static ItemDetail ToDetail(DemoTask t, WorkItem item)
    {
        var fields = new List<DetailField>
        {
            new("Project", t.ProjectName, null),
        };
        // Priority 1 is the default and gets neither a field nor a badge (see PriorityBadges);
        // as in Todoist, 4 (urgent) shows as "P1", 3 as "P2" and 2 as "P3".
        if (t.Priority > 1)
            fields.Add(new DetailField("Priority", $"P{5 - t.Priority}", null));
        // The detail field gets the full DueDate value, while the work item keeps only the day.
        if (t.DueDate is not null)
            fields.Add(DetailField.ForDate("Due", t.DueDate.Value));

        return new ItemDetail(item, fields,
            HtmlBody: null,
            TextBody: t.Description ?? string.Empty);
    }

    /// <summary>
    /// Priorities of 1 or lower, including 0 and negative values, get no badge.
    /// </summary>
    private static IReadOnlyList<Badge> PriorityBadges(int priority) =>
        priority <= 1
            ? []
            : [new Badge($"P{5 - priority}", BadgeKind.Warning)];

    private DemoTask Find(WorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // An unknown Id throws InvalidOperationException, so details and read marking fail for a
        // task that was completed in the meantime.
        return _store.FindTask(item.Id)
            ?? throw new InvalidOperationException("Demo task not found.");
    }
}
