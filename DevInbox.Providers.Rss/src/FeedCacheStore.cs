/*
 * Keeps conditional-request validators per feed id in one map. The map is loaded from the state
 * store on first use and saved whole after each change, and every access goes through one lock.
 */
using DevInbox.Core.Abstractions;

namespace DevInbox.Providers.Rss;

/// <summary>
/// Условные заголовки (ETag / Last-Modified) по каждому фиду, сохраняемые через <see cref="IStateStore"/>.
/// </summary>
public sealed class FeedCacheStore(IStateStore store)
{
    public const string StateName = "feed-cache";
    private readonly Lock _lock = new();
    private Dictionary<string, FeedValidators>? _data;

    public FeedValidators? Get(string feedId)
    {
        using (_lock.EnterScope()) return Data.GetValueOrDefault(feedId);
    }

    public void Set(string feedId, FeedValidators validators)
    {
        using var _ = _lock.EnterScope();
        // An equal value skips the save, so unchanged validators cause no write.
        if (Data.TryGetValue(feedId, out var existing) && existing == validators) return;
        Data[feedId] = validators;
        store.Save(StateName, Data);
    }

    /// <summary>
    /// Loaded lazily and only once; a missing saved state gives an empty map. Touch it only while
    /// holding the lock.
    /// </summary>
    private Dictionary<string, FeedValidators> Data =>
        _data ??= store.Load<Dictionary<string, FeedValidators>>(StateName) ?? new Dictionary<string, FeedValidators>();
}
