/*
 * Turns the store's feed items into WorkItems for a panel: it merges all the panel's sources
 * newest first, caps them at MaxItems, and writes read flags straight onto the store's items.
 * Detail and read marking find the item again through the WorkItem's SourceId and Id. An item the
 * store no longer holds therefore fails with InvalidOperationException. Changes are announced only
 * when outside code calls RaiseChanged.
 */
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;

namespace DevInbox.Providers.Demo;

/// <summary>
/// Demo feed provider: serves both demo feed panels from the store; each source id names a
/// demo feed. Read state lives on the store's items.
/// </summary>
public sealed class DemoFeedProvider(DemoDataStore store) : ISourceProvider, IReadStateSource, IChangeNotifier
{
    public const string ProviderId = "demo-feed";

    public string Id => ProviderId;
    public string DisplayName => "Demo-Feeds";
    public ProviderKind Kind => ProviderKind.Feed;
    public FilterSchema FilterSchema => FilterSchema.Feed;

    public event EventHandler<SourceChangedEventArgs>? SourcesChanged;

    public Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        // As in RssProvider, the feed name is a badge only when a panel merges several feeds.
        var multiFeed = source.Sources.Count > 1;
        // Sorting follows the merge, so a panel with dotnet and cve and a MaxItems of 3 shows the
        // three newest items across both feeds, not three from each.
        var items = source.Sources
            .SelectMany(s => store.FeedItems(s.Id).Select(f => ToWorkItem(f, s, multiFeed)))
            .OrderByDescending(i => i.Timestamp)
            .Take(source.MaxItems)
            .ToList();
        return Task.FromResult(new QueryResult(items, []));
    }

    public Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct = default)
    {
        var entry = Find(item);
        var fields = new List<DetailField>
        {
            new("Feed", item.SourceName ?? entry.FeedName),
            new("Author", entry.Author),
            DetailField.ForDate("Published", entry.Published),
        };
        return Task.FromResult(new ItemDetail(item, fields, entry.Html, HtmlText.ToPlainText(entry.Html)));
    }

    public Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct) =>
        Task.FromResult(ProviderHealth.Ok);

    public Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct = default)
    {
        Find(item).Read = read;
        return Task.CompletedTask;
    }

    public Task MarkAllAsReadAsync(PanelSource source, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Marks every item of each source, including items past MaxItems that the panel never
        // showed.
        foreach (var s in source.Sources)
            foreach (var f in store.FeedItems(s.Id))
                f.Read = true;
        return Task.CompletedTask;
    }

    internal void RaiseChanged(string panelId) =>
        SourcesChanged?.Invoke(this, new SourceChangedEventArgs(panelId));

    private static WorkItem ToWorkItem(DemoFeedItem f, SourceRef feed, bool multiFeed)
    {
        // The plain text is computed once and feeds both the 200-character preview and the search
        // text.
        var plain = HtmlText.ToPlainText(f.Html);
        return new(ProviderId, feed.Id, f.Id, f.Title, f.Published, f.Author, null, f.Read,
            multiFeed ? [new Badge(feed.Name, BadgeKind.Neutral)] : [])
        {
            Updated = f.Updated,
            Preview = HtmlText.FirstLine(plain, 200),
            SourceName = feed.Name,
            SearchText = plain,
        };
    }

    private DemoFeedItem Find(WorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // SourceId holds the feed id that ToWorkItem gave the item, which is what lets the store
        // lookup find it.
        return store.FeedItems(item.SourceId).FirstOrDefault(f => f.Id == item.Id)
            ?? throw new InvalidOperationException("Demo feed item not found.");
    }
}
