/*
 * Keeps read GlitchTip issue keys as an ordered list stored under one state name, loaded on first
 * access and saved whole after each change; one lock guards all access.
 */
using DevInbox.Core.Abstractions;

namespace DevInbox.Providers.GlitchTip;

/// <summary>
/// Tracks locally-read GlitchTip issues.
/// </summary>
public sealed class GlitchTipReadStore
{
    public const string StateName = "glitchtip-read";
    private readonly IStateStore _store;
    private readonly Lock _lock = new();
    private List<string>? _data;
    private readonly int _cap;

    private List<string> Data => _data ??= _store.Load<List<string>>(StateName) ?? new List<string>();

    public GlitchTipReadStore(IStateStore store, int cap = 5000)
    {
        _store = store;
        _cap = cap;
    }

    public bool IsRead(string key)
    {
        lock (_lock) return Data.Contains(key);
    }

    public void SetRead(IEnumerable<string> keys, bool read)
    {
        lock (_lock)
        {
            foreach (var key in keys)
            {
                // Removing first means a key marked read again moves to the end and is never
                // duplicated.
                Data.Remove(key);
                if (read)
                    Data.Add(key);
            }

            // The earliest-marked keys sit at the front, so with cap 5000 and 5003 keys the first
            // 3 are dropped.
            if (Data.Count > _cap)
                Data.RemoveRange(0, Data.Count - _cap);
            _store.Save(StateName, Data);
        }
    }
}
