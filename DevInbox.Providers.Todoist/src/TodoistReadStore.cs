using Microsoft.Extensions.Logging;
using System.Linq;
using DevInbox.Core.Abstractions;

namespace DevInbox.Providers.Todoist;

/// <summary>
/// Local storage for tracking which Todoist tasks have been read.
/// </summary>
public sealed class TodoistReadStore
{
    private readonly IStateStore _stateStore;
    private readonly ILogger<TodoistReadStore> _logger;
    private const string StorageName = "todoist-read";
    private const int MaxEntries = 5000; // Maximum read state entries

    private Dictionary<string, HashSet<string>>? _readTasks;

    /// <summary>
    /// Loaded on first use (as GitHubReadStore), unless Initialize ran before.
    /// </summary>
    private Dictionary<string, HashSet<string>> ReadTasks
    {
        get
        {
            if (_readTasks == null)
                Initialize();
            return _readTasks!;
        }
    }

    public TodoistReadStore(IStateStore stateStore, ILogger<TodoistReadStore> logger)
    {
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Initialize()
    {
        try
        {
            // A missing entry (null) and a failed load both leave an empty map, so _readTasks is
            // never null.
            var loaded = _stateStore.Load<Dictionary<string, HashSet<string>>>(StorageName);
            _readTasks = loaded ?? new Dictionary<string, HashSet<string>>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load Todoist read state, starting with empty cache");
            _readTasks = new Dictionary<string, HashSet<string>>();
        }
    }

    public bool IsRead(string taskId)
    {
        // Searches every bucket, not just "all", so ids under any other key in loaded state also
        // count as read.
        foreach (var taskSet in ReadTasks.Values)
        {
            if (taskSet.Contains(taskId))
            {
                return true;
            }
        }
        return false;
    }

    public void MarkAsRead(string taskId)
    {
        var key = "all";
        if (!ReadTasks.TryGetValue(key, out var taskSet))
        {
            taskSet = new HashSet<string>();
            ReadTasks[key] = taskSet;
        }
        taskSet.Add(taskId);

        // Prevent unbounded growth
        if (taskSet.Count > MaxEntries)
        {
            var excess = taskSet.Count - MaxEntries;
            // ToList copies the ids first, because removing from a HashSet while enumerating it
            // throws. The set is trimmed back to exactly MaxEntries, e.g. 5001 entries drop
            // 1.
            foreach (var id in taskSet.Take(excess).ToList())
            {
                taskSet.Remove(id);
            }
            // A new set, filled from a list (a set copied whole keeps its free slots), keeps the
            // rest in the order read: the freed slots would take the next ids first, and the next
            // trim would drop them at once.
            ReadTasks[key] = new HashSet<string>(taskSet.ToList());
        }
    }

    public void MarkAsUnread(string taskId)
    {
        // Removes the id from every bucket, matching IsRead's search across all of them.
        foreach (var taskSet in ReadTasks.Values)
        {
            taskSet.Remove(taskId);
        }
    }

    public void Save()
    {
        try
        {
            _stateStore.Save(StorageName, ReadTasks);
        }
        catch (Exception ex)
        {
            // Failures are logged, not thrown; the in-memory state is kept.
            _logger.LogError(ex, "Failed to save Todoist read state");
        }
    }

    public void Clear()
    {
        // Clears memory only; stored state stays until Save runs.
        ReadTasks.Clear();
    }
}
