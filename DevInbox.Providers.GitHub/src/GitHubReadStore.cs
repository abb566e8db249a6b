using System.Runtime.CompilerServices;
using System.Text.Json;
using DevInbox.Core.Abstractions;

namespace DevInbox.Providers.GitHub;

/// <summary>
/// State-backed guard so a refresh never re-resurfaces an item the user already
/// marked read locally. Keyed by a stable slot (e.g. "pr::owner/repo#7",
/// "run::runId"); stores the item's last-seen UpdatedAt so we only suppress
/// until the item actually changes (then it may resurface).
/// </summary>
public sealed class GitHubReadStore
{
    /// <summary>Persistable hidden-read record.</summary>
    public sealed record ReadEntry(string K, long U);

    public const string StateName = "github-read";
    private readonly Lock _lock = new();
    private readonly IStateStore _store;
    private readonly int _cap;
    private List<ReadEntry>? _data;

    /// <summary><paramref name="cap"/> bounds the number of stored entries
    /// (these never auto-expire).</summary>
    public GitHubReadStore(IStateStore store, int cap = 5000) { _store = store; _cap = cap; }

    /// <summary>True if <paramref name="key"/> was read at or after
    /// <paramref name="updated"/> (still the same item) — suppress it.</summary>
    public bool IsRead(string key, DateTimeOffset? updated)
    {
        lock (_lock)
        {
            // Keys are unique after SetRead, but loaded state is not checked, so the newest match
            // wins.
            var e = Data.FindLast(e => e.K == key);
            // A null timestamp counts as 0, so any entry suppresses it. An entry stored at 10:00
            // with the item now updated at 10:05 lets it resurface.
            return e is not null && e.U >= (updated?.UtcTicks ?? 0);
        }
    }

    /// <summary>Record/clear read state for a batch of (key, updatedAt) items.</summary>
    public void SetRead(IEnumerable<(string Key, DateTimeOffset? Updated)> items, bool read)
    {
        lock (_lock)
        {
            foreach (var (key, updated) in items)
            {
                // Removing first keeps one entry per key and moves a re-marked key to the end, so
                // trimming drops the oldest.
                Data.RemoveAll(e => e.K == key);
                if (read)
                    Data.Add(new ReadEntry(key, updated?.UtcTicks ?? 0));
            }
            // With cap 5000 and 5003 entries, the first 3 (oldest) go.
            if (Data.Count > _cap) Data.RemoveRange(0, Data.Count - _cap);
            _store.Save(StateName, Data);
        }
    }

    /// <summary>
    /// Loaded once, on first use. It is only touched under _lock.
    /// </summary>
    private List<ReadEntry> Data => _data ??= _store.Load<List<ReadEntry>>(StateName) ?? new();
}
