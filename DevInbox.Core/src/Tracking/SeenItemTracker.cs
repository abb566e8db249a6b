using System.Text.Json.Serialization;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;

namespace DevInbox.Core.Tracking;

/// <summary>
/// Remembers which work items a panel has shown, so the next refresh can tell genuinely new
/// items from ones already seen. The high-water mark is the item's <see cref="WorkItem.Updated"/>
/// timestamp per <see cref="WorkItem.SeenKey"/>.
/// </summary>
/// <remarks>
/// <para>
/// Persisted as a map of panel id to a bounded list of seen entries, so baselines survive
/// restarts.
/// </para>
/// <para>
/// The tracker does not touch the store until <see cref="Save"/> is called.
/// </para>
/// </remarks>
public sealed class SeenItemTracker : ISeenItemTracker
{
    public const string StateName = "seen";

    private readonly IStateStore _store;
    private readonly int _capPerPanel;
    private readonly Dictionary<string, Dictionary<string, Entry>> _panels;
    private readonly Lock _lock = new();
    private readonly Lock _saveLock = new();
    private long _sequence;
    private bool _dirty;

    public SeenItemTracker(IStateStore store, int capPerPanel = 5000)
    {
        _store = store;
        // Floors the cap at 100, so a requested cap of 20 still keeps 100 entries per panel.
        _capPerPanel = Math.Max(100, capPerPanel);
        _panels = new Dictionary<string, Dictionary<string, Entry>>(StringComparer.Ordinal);

        // A missing or unreadable file loads as null, and then no panel has a baseline.
        var persisted = store.Load<Dictionary<string, List<SeenEntryDto>>>(StateName);
        if (persisted is null) return;
        foreach (var (panelId, entries) in persisted)
        {
            var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (var e in entries)
                map[e.Key] = new Entry(e.UpdatedTicks, ++_sequence);
            _panels[panelId] = map;
        }
    }

    /// <summary>Whether the panel has a baseline to compare against.</summary>
    public bool HasBaseline(string panelId)
    {
        using (_lock.EnterScope())
            return _panels.ContainsKey(panelId);
    }

    /// <summary>
    /// True when the panel has a baseline and the item was never shown for it, or shows again
    /// with a changed update timestamp.
    /// </summary>
    public bool IsNew(string panelId, WorkItem item) => Classify(panelId, item) != NewState.None;

    /// <summary>
    /// Whether the item is new and whether the difference is an update to one already shown.
    /// </summary>
    public NewState Classify(string panelId, WorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        using (_lock.EnterScope())
        {
            // Without a baseline nothing is new, so the first refresh of a panel does not flag
            // every item.
            if (!_panels.TryGetValue(panelId, out var map)) return NewState.None;
            if (!map.TryGetValue(item.SeenKey, out var entry)) return NewState.New;

            // A missing timestamp counts as 0. An entry stored with 0 never reports Changed, even
            // when a timestamp shows up later.
            var updated = item.Updated?.UtcTicks ?? 0;
            return updated > entry.UpdatedTicks && entry.UpdatedTicks != 0
                ? NewState.Changed
                : NewState.None;
        }
    }

    /// <summary>
    /// Records the given items as seen, replacing any earlier timestamps for the same items.
    /// </summary>
    public void MarkSeen(string panelId, IEnumerable<WorkItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        using (_lock.EnterScope())
        {
            if (!_panels.TryGetValue(panelId, out var map))
            {
                map = new Dictionary<string, Entry>(StringComparer.Ordinal);
                // Even an empty batch creates the baseline, so the panel's next refresh can flag
                // items as new.
                _panels[panelId] = map;
            }

            foreach (var item in items)
                map[item.SeenKey] = new Entry(item.Updated?.UtcTicks ?? 0, ++_sequence);

            // Drops the lowest sequences first: with cap 100 and 103 entries, the 3 oldest go. An
            // evicted item shows as New if it appears again.
            if (map.Count > _capPerPanel)
            {
                foreach (var key in map.OrderBy(kv => kv.Value.Sequence).Take(map.Count - _capPerPanel)
                                        .Select(kv => kv.Key).ToList())
                    map.Remove(key);
            }

            // Set on every call, even when nothing changed, so the next Save always writes.
            _dirty = true;
        }
    }

    /// <summary>Clears a panel's baseline.</summary>
    public void Forget(string panelId)
    {
        using (_lock.EnterScope())
            _dirty |= _panels.Remove(panelId);
    }

    /// <summary>Persists the baselines if they changed since the last save.</summary>
    public void Save()
    {
        // Saves run one at a time, so an older snapshot never overwrites a newer one.
        using var saving = _saveLock.EnterScope();
        Dictionary<string, List<SeenEntryDto>> snapshot;
        using (_lock.EnterScope())
        {
            if (!_dirty) return;
            // The snapshot is taken under the lock and written after it is released, so store I/O
            // does not block Classify or MarkSeen.
            snapshot = _panels.ToDictionary(
                p => p.Key,
                p => p.Value.OrderBy(kv => kv.Value.Sequence)
                            .Select(kv => new SeenEntryDto(kv.Key, kv.Value.UpdatedTicks))
                            .ToList());
            _dirty = false;
        }

        try
        {
            _store.Save(StateName, snapshot);
        }
        catch
        {
            // The changes stay unsaved, so the next Save writes them again.
            using (_lock.EnterScope())
                _dirty = true;
            throw;
        }
    }

    /// <summary>
    /// Sequence is only an in-memory ordering. It is rebuilt on load and never persisted.
    /// </summary>
    private readonly record struct Entry(long UpdatedTicks, long Sequence);

    /// <summary>
    /// "K" and "U" are the file format. Renaming them stops existing files from loading.
    /// </summary>
    public sealed record SeenEntryDto(
        [property: JsonPropertyName("K")] string Key,
        [property: JsonPropertyName("U")] long UpdatedTicks);
}
