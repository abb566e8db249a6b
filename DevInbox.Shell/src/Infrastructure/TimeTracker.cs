using System.Globalization;
using DevInbox.Core.Abstractions;

namespace DevInbox.Shell.Infrastructure;

/// <summary>
/// The shell's one timer: at most one entry runs; stopped entries wait in the state store,
/// across restarts, until they are booked or removed.
/// </summary>
public sealed class TimeTracker
{
    private const string StateName = "time-entries";

    private readonly IStateStore _store;
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    private readonly List<TimeEntry> _stopped;
    private TimeEntry? _running;

    public TimeTracker(IStateStore store, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        _time = time;
        _stopped = store.Load<List<TimeEntry>>(StateName) ?? [];
    }

    /// <summary>Raised after every change; it may come off the UI thread.</summary>
    public event EventHandler? Changed;

    /// <summary>The current time of the tracker's clock.</summary>
    public DateTimeOffset Now => _time.GetUtcNow();

    /// <summary>The entry the timer runs on, or null.</summary>
    public TimeEntry? Running
    {
        get
        {
            using Lock.Scope _ = _lock.EnterScope();
            return _running;
        }
    }

    /// <summary>The stopped entries not yet booked, oldest first.</summary>
    public IReadOnlyList<TimeEntry> Stopped
    {
        get
        {
            using Lock.Scope _ = _lock.EnterScope();
            return [.. _stopped];
        }
    }

    /// <summary>Stops the timer on this item, or stops any other and starts it on this item.</summary>
    public void Toggle(string providerId, string? accountId, string itemId, string title)
    {
        using (_lock.EnterScope())
        {
            var wasThis = _running?.IsFor(providerId, accountId, itemId) ?? false;
            StopRunning();
            if (!wasThis)
            {
                _running = new TimeEntry(Guid.NewGuid().ToString("N"), providerId, accountId, itemId, title, Now);
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Stops the timer, keeping its entry.</summary>
    public void Stop()
    {
        using (_lock.EnterScope())
        {
            if (_running is null)
            {
                return;
            }

            StopRunning();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>All time recorded on one item, the running entry included.</summary>
    public TimeSpan TotalFor(string providerId, string? accountId, string itemId)
    {
        using Lock.Scope _ = _lock.EnterScope();
        var now = Now;
        List<TimeEntry> entries = _running is null ? _stopped : [.. _stopped, _running];
        return entries
            .Where(e => e.IsFor(providerId, accountId, itemId))
            .Aggregate(TimeSpan.Zero, (sum, e) => sum + e.Duration(now));
    }

    /// <summary>Moves a stopped entry and sets its comment.</summary>
    public void Update(string id, DateTimeOffset start, DateTimeOffset end, string? comment)
    {
        using (_lock.EnterScope())
        {
            var index = _stopped.FindIndex(e => e.Id == id);
            if (index < 0)
            {
                return;
            }

            _stopped[index] = _stopped[index] with { Start = start, End = end, Comment = comment };
            Save();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Forgets stopped entries, once booked or discarded.</summary>
    public void Remove(IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        using (_lock.EnterScope())
        {
            var gone = ids.ToHashSet(StringComparer.Ordinal);
            if (_stopped.RemoveAll(e => gone.Contains(e.Id)) == 0)
            {
                return;
            }

            Save();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A duration as the worklog reads it back: "1h 30m", "45m", "2h" (zero parts hidden), or a
    /// clock "1:05" with <paramref name="hideZero"/> off; a running clock "0:12:07" with seconds.
    /// </summary>
    public static string Format(TimeSpan duration, bool withSeconds = false, bool hideZero = true)
    {
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        var hours = (int)duration.TotalHours;
        var minutes = duration.Minutes;
        if (withSeconds)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}:{duration.Seconds:00}");
        }

        if (!hideZero)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}");
        }

        return hours == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{minutes}m")
            : minutes == 0
                ? string.Create(CultureInfo.InvariantCulture, $"{hours}h")
                : string.Create(CultureInfo.InvariantCulture, $"{hours}h {minutes}m");
    }

    /// <summary>Ends the running entry into the stopped ones. Runs inside the lock.</summary>
    private void StopRunning()
    {
        if (_running is null)
        {
            return;
        }

        _stopped.Add(_running with { End = Now });
        _running = null;
        Save();
    }

    private void Save() => _store.Save(StateName, _stopped);
}
