using DevInbox.Core.Abstractions;

namespace DevInbox.Providers.Folder;

/// <summary>
/// Read state for file items: one small, capped list of the item ids that
/// were seen; no per-file records are needed just for "seen".
/// </summary>
public sealed class FolderReadStore
{
    public const string StateName = "folder-read";

    private readonly IStateStore _store;
    private readonly int _cap;
    private readonly Lock _lock = new();
    private List<string>? _data;

    public FolderReadStore(IStateStore store, int cap = 5000)
    {
        _store = store;
        _cap = cap;
    }

    public bool IsRead(string id)
    {
        lock (_lock)
        {
            return Data.Contains(id);
        }
    }

    public void SetRead(IEnumerable<string> ids, bool read)
    {
        lock (_lock)
        {
            foreach (var id in ids)
            {
                // Remove then Add moves an id to the end, so the list runs from oldest to newest
                // marked and marking an id again refreshes it.
                Data.Remove(id);
                if (read)
                {
                    Data.Add(id);
                }
            }

            if (Data.Count > _cap)
            {
                // Over the cap the oldest entries go first: with a cap of 5000 and 5003 ids, the
                // first 3 drop out.
                Data.RemoveRange(0, Data.Count - _cap);
            }

            // The whole list is saved on every call, even when nothing changed.
            _store.Save(StateName, Data);
        }
    }

    /// <summary>
    /// The list is loaded once, on first use under the lock; missing state starts as an empty list.
    /// </summary>
    private List<string> Data => _data ??= _store.Load<List<string>>(StateName) ?? new List<string>();
}
