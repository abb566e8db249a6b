using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using DevInbox.Providers.Todoist.Models;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace DevInbox.Providers.Todoist;

/// <summary>Todoist provider using credential-stored API token.</summary>
public sealed class TodoistProvider : ISourceProvider, IReadStateSource, ICompletableSource
{
    private readonly Func<string, TodoistApiClient> _apiClientFactory;
    private readonly ICredentialStore _credentials;
    private readonly TodoistReadStore _readStore;
    private readonly ILogger<TodoistProvider> _logger;
    private TodoistApiClient? _apiClient;

    public string Id => "todoist";
    public string DisplayName => "Todoist";
    public ProviderKind Kind => ProviderKind.Ticket;
    public FilterSchema FilterSchema => FilterSchema.Ticket;

    // Cache for projects
    private Dictionary<string, TodoistProject> _projectCache = [];
    // Cache for filters by ID (filterId -> Filter)
    private Dictionary<string, TodoistFilter> _filterCache = [];
    // Cache for tasks by panel (PanelId -> tasks of that panel's latest query), as one provider
    // serves every panel of an account
    private Dictionary<string, List<TodoistTask>> _taskCache = [];
    private readonly object _cacheLock = new();

    public TodoistProvider(
        Func<string, TodoistApiClient> apiClientFactory,
        ICredentialStore credentials,
        TodoistReadStore readStore,
        ILogger<TodoistProvider> logger)
    {
        _apiClientFactory = apiClientFactory ?? throw new ArgumentNullException(nameof(apiClientFactory));
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _readStore = readStore ?? throw new ArgumentNullException(nameof(readStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Configure(string? credentialKey)
    {
        // Clearing the client makes the query and health check report "Not configured".
        if (string.IsNullOrWhiteSpace(credentialKey))
        {
            _apiClient = null;
            return;
        }
        var token = _credentials.GetPassword(credentialKey);
        if (string.IsNullOrWhiteSpace(token))
        {
            _apiClient = null;
            return;
        }
        _apiClient = _apiClientFactory(token);
    }

    public async Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition filter, CancellationToken ct)
    {
        if (_apiClient == null)
            return new QueryResult([], [new SourceError(Id, "Todoist", "Not configured")]);

        try
        {
            // Separate project IDs and filter IDs
            var sources = source.Sources.ToList();
            // With no sources, no API call is made.
            if (sources.Count == 0)
                return QueryResult.Empty;

            var tasks = new Dictionary<string, TodoistTask>();
            var projectIds = new List<string>();
            var filterIds = new List<string>();

            foreach (var s in sources)
            {
                // Source IDs carry a "proj:" or "filt:" prefix. An unprefixed ID is taken as a
                // project ID.
                if (s.Id.StartsWith("proj:", StringComparison.Ordinal))
                    projectIds.Add(s.Id["proj:".Length..]);
                else if (s.Id.StartsWith("filt:", StringComparison.Ordinal))
                    filterIds.Add(s.Id["filt:".Length..]);
                else
                    // Assume it's a project ID for backward compatibility
                    projectIds.Add(s.Id);
            }

            _logger.LogInformation("TODOIST_DEBUG: Processing {ProjectCount} projects {ProjectIds} and {FilterCount} filters {FilterIds}",
                projectIds.Count, string.Join(",", projectIds), filterIds.Count, string.Join(",", filterIds));

            var errors = new List<SourceError>();

            // Fetch tasks from projects
            foreach (var projectId in projectIds)
            {
                try
                {
                    var projectTasks = await _apiClient.GetTasksAsync([projectId], ct);
                    // TryAdd drops a task already collected, so a task in several selected
                    // projects or filters appears once, taken from the first source that returned
                    // it.
                    foreach (var task in projectTasks)
                        tasks.TryAdd(task.Id, task);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Failed to fetch tasks for project {ProjectId}", projectId);
                    // Falls back to the raw ID when projects have not been loaded yet.
                    var projName = _projectCache.TryGetValue(projectId, out var proj) ? proj.Name : projectId;
                    errors.Add(new SourceError($"proj:{projectId}", projName, ex.Message));
                    // Continue with other projects
                }
            }

            // Fetch tasks from filters
            if (filterIds.Count > 0)
            {
                _logger.LogDebug("Fetching {Count} filters", filterIds.Count);
                // A failure here is not caught per source, so the outer handler returns no items
                // at all, including tasks already fetched from projects.
                var allFilters = await _apiClient.GetFiltersAsync(ct);
                _logger.LogDebug("Got {Count} filters from API", allFilters.Count);

                // Match filters by ID
                var selectedFilters = allFilters.Where(f => filterIds.Contains(f.Id)).ToList();
                _logger.LogDebug("Matched {Count} filters by ID: {FilterIds}",
                    selectedFilters.Count, string.Join(", ", selectedFilters.Select(f => $"{f.Name}({f.Id})")));
                lock (_cacheLock)
                {
                    // The filter cache keeps the filters matched by every panel's queries.
                    foreach (var f in selectedFilters)
                        _filterCache[f.Id] = f;
                }

                foreach (var savedFilter in selectedFilters)
                {
                    if (string.IsNullOrEmpty(savedFilter.Query))
                    {
                        _logger.LogWarning("Filter '{FilterName}' has no query", savedFilter.Name);
                        continue;
                    }

                    try
                    {
                        var filterTasks = await _apiClient.GetTasksByFilterAsync(savedFilter.Query, savedFilter.Id, ct);
                        foreach (var task in filterTasks)
                            tasks.TryAdd(task.Id, task);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogWarning(ex, "Failed to fetch tasks for filter {FilterId}", savedFilter.Id);
                        errors.Add(new SourceError($"filt:{savedFilter.Id}", savedFilter.Name, ex.Message));
                        // Continue with other filters
                    }
                }

                // Add errors for filter IDs that don't exist
                foreach (var missingId in filterIds.Where(id => selectedFilters.All(f => f.Id != id)))
                {
                    errors.Add(new SourceError($"filt:{missingId}", missingId, "Filter not found in Todoist"));
                }
            }

            // Cache everything
            lock (_cacheLock)
            {
                // This panel's entry is replaced by this query, including tasks reached through
                // filters; other panels keep theirs for GetDetailAsync and IsRecurring.
                _taskCache[source.PanelId] = [.. tasks.Values];
            }

            // Resolve project names for items
            var projectNames = _projectCache.ToDictionary(p => p.Key, p => p.Value.Name);

            var items = new List<WorkItem>();
            // Newest-updated first, so the MaxItems cut below keeps the most recent tasks.
            foreach (var t in tasks.Values.OrderByDescending(t => t.UpdatedAt))
            {
                var isRead = _readStore.IsRead(t.Id);

                var projectName = projectNames.TryGetValue(t.ProjectId, out var name) ? name : t.ProjectId;

                // Build badges - priority comes first
                var badges = new List<Badge>();
                var priorityBadge = t.Priority switch
                {
                    4 => new Badge("P1", BadgeKind.Warning),
                    3 => new Badge("P2", BadgeKind.Info),
                    2 => new Badge("P3", BadgeKind.Neutral),
                    _ => null
                };
                if (priorityBadge != null)
                    badges.Add(priorityBadge);

                // Both branches show only the day, even when Due has a time.
                if (t.Due?.DateTime != null)
                    badges.Add(new($"{UiText.Pick("Fällig", "Due")}: {t.Due.DateTime.Value:yyyy-MM-dd}", BadgeKind.Neutral));
                else if (!string.IsNullOrEmpty(t.Due?.Date))
                    badges.Add(new($"{UiText.Pick("Fällig", "Due")}: {t.Due.Date}", BadgeKind.Neutral));

                // Get preview from description (notes)
                var preview = t.Description;

                var item = new WorkItem(
                    Id,
                    t.ProjectId,
                    t.Id,
                    t.Content,
                    t.UpdatedAt,
                    Author: null,
                    Url: t.Url,
                    IsRead: isRead,
                    Badges: badges) { SourceName = projectName, Preview = preview, Due = DueOf(t.Due, out var allDay), IsDueAllDay = allDay };

                if (!filter.UnreadOnly || !item.IsRead)
                    items.Add(item);
            }

            // MaxItems is applied after the unread filter, so it counts only items that are kept.
            return new QueryResult(items.Take(source.MaxItems).ToList(), errors);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogError(ex, "Error querying Todoist tasks");
            // Failures outside the per-source handlers are reported against the provider as a
            // whole.
            return new QueryResult([], [new SourceError("todoist", "Todoist", $"Error: {ex.Message}")]);
        }
    }

    /// <summary>
    /// The due moment of a task. A due with <c>DateTime</c> is taken as it is;
    /// otherwise <c>Date</c> is read.
    ///
    /// An exact date ("2026-12-31") has no time of day: this is a date on which
    /// something is due, not a wall-clock moment, and treating it as a
    /// DateTimeOffset would silently shift it to neighbouring days via timezone
    /// conversions. It is <paramref name="allDay"/>: grouped by its day,
    /// presented only as a date.
    /// </summary>
    internal static DateTimeOffset? DueOf(TodoistDue? due, out bool allDay)
    {
        allDay = false;
        // A parsed DateTime wins over Date and is never all-day.
        if (due?.DateTime is { } dt) return dt;

        var exact = due?.Date?.Trim();
        if (string.IsNullOrEmpty(exact)) return null;

        // The exact date-only format is tried first so that "2026-12-31" becomes an all-day due
        // rather than falling through to DateTime.TryParse as local midnight.
        if (DateOnly.TryParseExact(exact, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var day))
        {
            allDay = true;
            return WorkItem.AllDayDue(day);
        }

        // A full timestamp without its own zone ("2026-12-31T18:00:00"): the API
        // has it in the user's local time.
        if (DateTime.TryParse(exact, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var parsed))
        {
            // A timestamp without its own zone gets the local offset in force at that moment, so
            // "2026-12-31T18:00:00" in a UTC+1 zone becomes 18:00+01:00. RoundtripKind keeps a
            // trailing "Z" or an explicit offset as given.
            return parsed.Kind == DateTimeKind.Unspecified
                ? new DateTimeOffset(parsed, TimeZoneInfo.Local.GetUtcOffset(parsed))
                : new DateTimeOffset(parsed);
        }

        return null;
    }

    public async Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct)
    {
        var task = GetCachedTask(item.Id);
        if (task == null)
            return new ItemDetail(item, [], null, "Task not found");

        var fields = new List<DetailField>();

        if (!string.IsNullOrEmpty(task.Description))
            fields.Add(new("Description", task.Description));

        if (task.Due != null)
        {
            // Fallback order is an exact time, then the date, then the human-readable text, then
            // "Not set".
            var dueStr = task.Due.DateTime?.ToString("yyyy-MM-dd HH:mm")
                      ?? task.Due.Date
                      ?? task.Due.String
                      ?? "Not set";
            fields.Add(new("Due", dueStr));
        }

        // Priority 1 is the default and is not listed. Values outside 1–4 are shown as a raw
        // number.
        if (task.Priority > 1)
        {
            var priority = task.Priority switch
            {
                4 => "High (P1)",
                3 => "Medium (P2)",
                2 => "Low (P3)",
                _ => $"Priority {task.Priority}"
            };
            fields.Add(new("Priority", priority));
        }

        if (task.Labels?.Count > 0)
            fields.Add(new("Labels", string.Join(", ", task.Labels)));

        // The body falls back to the task title when there is no description.
        return new ItemDetail(item, fields, null, task.Description ?? $"Task: {task.Content}");
    }

    public async Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct)
    {
        if (_apiClient == null)
            return new ProviderHealth(HealthStatus.Error, "Not configured");

        // Returns an error text, or null on success.
        var error = await _apiClient.TestConnectionAsync(ct);
        if (error != null)
            return new ProviderHealth(HealthStatus.Error, error);

        try
        {
            var projects = await _apiClient.GetProjectsAsync(ct);
            lock (_cacheLock)
            {
                _projectCache = projects.ToDictionary(p => p.Id);
            }
            return new ProviderHealth(HealthStatus.Ok, "Connected");
        }
        catch (Exception ex)
        {
            return new ProviderHealth(HealthStatus.Error, $"Failed to fetch projects: {ex.Message}");
        }
    }

    public async Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct)
    {
        if (read)
            _readStore.MarkAsRead(item.Id);
        else
            _readStore.MarkAsUnread(item.Id);
        // Every change is persisted at once.
        _readStore.Save();
    }

    public async Task MarkAllAsReadAsync(PanelSource source, CancellationToken ct)
    {
        // Collect all task IDs from this panel's cached tasks, from projects and filters alike
        lock (_cacheLock)
        {
            if (_taskCache.TryGetValue(source.PanelId, out var tasks))
            {
                foreach (var task in tasks)
                    _readStore.MarkAsRead(task.Id);
            }
        }
        _readStore.Save();
    }

    /// <summary>
    /// A recurring task ("every day") is a routine, not a queue item to process
    /// once — completing it for the sake of emptying the tab is the wrong
    /// affordance. Surfaced on the item so the shell can say so before the user
    /// presses it.
    /// </summary>
    public bool IsRecurring(WorkItem item) => GetCachedTask(item.Id)?.Due?.IsRecurring ?? false;

    public async Task CompleteAsync(WorkItem item, CancellationToken ct)
    {
        // Unlike QueryAsync, this throws when no client is configured instead of returning an
        // error result.
        var client = _apiClient ?? throw new InvalidOperationException("Todoist is not configured");
        await client.CloseTaskAsync(item.Id, ct);
    }

    private TodoistTask? GetCachedTask(string taskId)
    {
        lock (_cacheLock)
        {
            foreach (var tasks in _taskCache.Values)
            {
                // A linear scan over all cached tasks that returns the first task with this ID.
                var task = tasks.FirstOrDefault(t => t.Id == taskId);
                if (task != null)
                    return task;
            }
        }
        return null;
    }
}
