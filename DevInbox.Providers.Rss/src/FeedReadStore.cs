/*
 * Records which items of each feed are marked read, as per-feed lists. The lists are loaded lazily
 * from the state store and saved whole after each SetRead, and all access happens under one lock.
 */
using DevInbox.Core.Abstractions;

namespace DevInbox.Providers.Rss;

/// <summary>
/// Прочитанность записей фидов, сохраняемая через <see cref="IStateStore"/>. На каждый фид хранится
/// не больше <c>capPerFeed</c> записей; при переполнении отбрасываются самые старые.
/// </summary>
public sealed class FeedReadStore(IStateStore store, int capPerFeed)
{
    public const string StateName = "feed-read";
    private readonly Lock _lock = new();
    private Dictionary<string, List<ReadEntry>>? _data;

    public bool IsRead(string feedId, string itemId)
    {
        using (_lock.EnterScope())
            return Data.TryGetValue(feedId, out var list) && list.Exists(e => e.Id == itemId);
    }

    public HashSet<string> ReadIds(string feedId)
    {
        // Builds a new set from the feed's list, or an empty set for an unknown feed.
        using (_lock.EnterScope())
            return Data.TryGetValue(feedId, out var list)
                ? [.. list.Select(e => e.Id)] : [];
    }

    /// <summary>
    /// Each id is removed and, when marked read, appended again, so the list stays in marking order
    /// and trimming drops the earliest-marked ids; with a cap of 3, [a,b,c] plus d becomes [b,c,d].
    /// An unknown feed gets an empty list, which is saved even when nothing is added.
    /// </summary>
    public void SetRead(string feedId, IEnumerable<(string Id, DateTimeOffset? Published)> items, bool read)
    {
        using var _ = _lock.EnterScope();
        if (!Data.TryGetValue(feedId, out var list))
        {
            list = [];
            Data[feedId] = list;
        }
        foreach (var (id, published) in items)
        {
            list.RemoveAll(e => e.Id == id);
            if (read) list.Add(new ReadEntry(id, published?.UtcTicks ?? 0));
        }
        if (list.Count > capPerFeed) list.RemoveRange(0, list.Count - capPerFeed);
        store.Save(StateName, Data);
    }

    private Dictionary<string, List<ReadEntry>> Data =>
        _data ??= store.Load<Dictionary<string, List<ReadEntry>>>(StateName)
                 ?? new Dictionary<string, List<ReadEntry>>();

    /// <summary>
    /// U holds the published time as UTC ticks, or 0 when the time is unknown.
    /// </summary>
    public sealed record ReadEntry(string Id, long U);
}
