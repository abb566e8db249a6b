/*
 * Records read issues as a key plus the issue's updated time in UTC ticks, so a later update makes
 * the issue unread again. The list loads lazily on first use, one lock guards it, and each change
 * saves it whole.
 */
using DevInbox.Core.Abstractions;

namespace DevInbox.Providers.Jira;

/// <summary>
/// Which issues the user has marked read (by revision, so an edited issue shows as
/// fresh again). Capped store, saved on every change.
/// </summary>
public sealed class JiraReadStore
{
    private readonly IStateStore _store;
    private readonly int _cap;
    public const string StateName = "jira-read";
    private readonly Lock _lock = new();
    private List<ReadEntry>? _data;

    public JiraReadStore(IStateStore store, int cap = 5000)
    {
        this._store = store;
        this._cap = cap;
    }

    public bool IsRead(string key, DateTimeOffset? updated)
    {
        using (_lock.EnterScope())
        {
            var entry = Data.FindLast(e => e.K == key);
            // A null update time compares as 0, so any stored entry for the key then counts as
            // read.
            return entry is not null && entry.U >= (updated?.UtcTicks ?? 0);
        }
    }

    public void SetRead(IEnumerable<(string Key, DateTimeOffset? Updated)> issues, bool read)
    {
        using (_lock.EnterScope())
        {
            foreach (var (key, updated) in issues)
            {
                // Removing first keeps at most one entry per key, and a re-read entry moves to the
                // newest end.
                Data.RemoveAll(e => e.K == key);
                if (read)
                {
                    Data.Add(new ReadEntry(key, updated?.UtcTicks ?? 0));
                }
            }
            if (Data.Count > _cap)
            {
                // Entries are appended, so trimming drops the oldest: with a cap of 5000 and 5003
                // entries, the first 3 are removed.
                Data.RemoveRange(0, Data.Count - _cap);
            }
            _store.Save(StateName, Data);
        }
    }

    private List<ReadEntry> Data => _data ??= _store.Load<List<ReadEntry>>(StateName) ?? new List<ReadEntry>();

    public sealed record ReadEntry(string K, long U);
}
