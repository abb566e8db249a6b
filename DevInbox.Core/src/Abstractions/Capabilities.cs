using DevInbox.Core.Filtering;
using DevInbox.Core.Models;

namespace DevInbox.Core.Abstractions;

/// <summary>A provider that exposes attachments.</summary>
public interface IAttachmentSource
{
    /// <summary>
    /// The item is passed alongside the attachment so the provider can resolve the attachment
    /// within its own item.
    /// </summary>
    Task<Stream> OpenAttachmentAsync(WorkItem item, AttachmentInfo attachment, CancellationToken ct = default);
}

/// <summary>A provider whose items carry a fetchable "intermediate view" beyond the
/// card fields (issue description, article content).</summary>
public interface IArticleSource
{
    /// <summary>
    /// Fetched on demand. It is separate from GetDetailAsync so only providers with an intermediate
    /// view implement it.
    /// </summary>
    Task<ItemDetail> GetArticleAsync(WorkItem item, CancellationToken ct = default);
}

/// <summary>Feed-like discovery of subscriptions from a page or site URL.</summary>
public interface IFeedDiscovery
{
    /// <summary>
    /// Finds feed URLs advertised by a page or site. The given URL itself need not be a feed.
    /// </summary>
    Task<IReadOnlyList<DiscoveredFeed>> DiscoverAsync(Uri url, CancellationToken ct);

    /// <summary>
    /// Probes the URL as a subscription without keeping it. The title and item count let the user
    /// confirm before adding it.
    /// </summary>
    Task<FeedTestResult> TestAsync(Uri url, CancellationToken ct);
}

/// <summary>Result of probing a subscription's URL without keeping it.</summary>
public sealed record FeedTestResult(string Title, int ItemCount);

/// <summary>A feed URL found on a page.</summary>
public sealed record DiscoveredFeed(string Title, Uri Url);

/// <summary>Secret storage addressed by key.</summary>
public interface ICredentialStore
{
    /// <summary>The stored secret for a key, or null.</summary>
    string? GetPassword(string key);

    /// <summary>Stores a secret under a key.</summary>
    void SetPassword(string key, string userName, string password);

    /// <summary>Removes a secret; a missing key is not an error.</summary>
    void Delete(string key);
}

/// <summary>Probing a calendar subscription URL without keeping it.</summary>
public interface ICalendarTester
{
    /// <summary>
    /// Probes without storing the subscription. The result reports the calendar name and its count
    /// of upcoming events, not all events.
    /// </summary>
    Task<CalendarTestResult> TestAsync(Uri url, CancellationToken ct);
}

/// <summary>Result of probing a calendar URL: its name and how many upcoming events it holds.</summary>
public sealed record CalendarTestResult(string? Name, int UpcomingCount);

/// <summary>A provider that can record a worklog entry against an item.</summary>
public interface IWorklogSource
{
    /// <summary>
    /// Takes the item id rather than a WorkItem. The span is started plus duration. The comment may
    /// be null.
    /// </summary>
    Task AddWorklogAsync(string itemId, DateTimeOffset started, TimeSpan duration, string? comment, CancellationToken ct);
}

/// <summary>Providers whose sources change over time and should trigger a refresh of the
/// panels that use them.</summary>
public interface IChangeNotifier
{
    /// <summary>Raised when the provider's sources changed.</summary>
    event EventHandler<SourceChangedEventArgs> SourcesChanged;
}

/// <summary>Raised when a provider's sources change.</summary>
public sealed class SourceChangedEventArgs : EventArgs
{
    /// <summary>Which panel should refresh.</summary>
    public SourceChangedEventArgs(string? panelId) => PanelId = panelId;

    /// <summary>
    /// Names the panel to refresh, not a source. It is fixed at construction and never changes.
    /// </summary>
    public string? PanelId { get; }
}

/// <summary>Providers with per-item write operations the card surfaces as ToolActions.
/// Read-state is not part of this; see IReadStateSource.</summary>
public interface ICompletableSource
{
    /// <summary>Whether the item's current schedule has a next occurrence after
    /// completion — drives the card's confirmation wording.</summary>
    bool IsRecurring(WorkItem item);

    /// <summary>Records a completion upstream; recurring items advance to their
    /// next occurrence. Permissions are checked by the caller.</summary>
    Task CompleteAsync(WorkItem item, CancellationToken ct = default);
}

/// <summary>How a delete resolved. The upstream decides whether a delete is recoverable,
/// and the card wording must follow the server, never assume it.</summary>
public enum DeleteOutcome
{
    /// <summary>The item went to the server's deleted-items folder; recoverable.</summary>
    MovedToTrash,

    /// <summary>The item was removed outright; unrecoverable.</summary>
    DeletedPermanently,
}

/// <summary>Item deletion as its own capability. Deliberately not ICompletableSource:
/// marking done and deleting are different authorities with different ACL requirements.</summary>
public interface IDeletableSource
{
    /// <summary>Whether deleting this item would be permanent. Lets the card warn truthfully
    /// BEFORE the user clicks rather than surprising them with the real outcome afterwards.</summary>
    bool WillDeletePermanently(WorkItem item);

    /// <summary>Deletes the item upstream and reports which kind of deletion resolved.
    /// Permissions are checked by the caller.</summary>
    Task<DeleteOutcome> DeleteAsync(WorkItem item, CancellationToken ct = default);
}

/// <summary>A provider whose items map to a file on the local disk.</summary>
public interface ILocalFileSource
{
    /// <summary>The local path of the item's file.</summary>
    string? GetLocalPath(WorkItem item);
}

/// <summary>Keyword search inside a provider — capability-gated so the host stays provider-agnostic.</summary>
public interface ISearchableSource
{
    /// <summary>Searches this source's items; the result shares the panel card/open pipeline.</summary>
    Task<IReadOnlyList<WorkItem>> SearchAsync(string query, int maxResults, CancellationToken ct);
}

/// <summary>A provider whose items have a read/unread notion the host can change on the user's behalf
/// (e.g. Outlook mail). Distinct from ICompletableSource: read-state is message-like, not a
/// per-item tracker operation.</summary>
public interface IReadStateSource
{
    /// <summary>Marks one of this source's items as read or unread upstream.</summary>
    Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct = default);

    /// <summary>Marks every unread item this source surfaces as read upstream.
    /// Permissions are checked by the caller.</summary>
    Task MarkAllAsReadAsync(PanelSource source, CancellationToken ct = default);
}

/// <summary>Message-like read/unread for a single item -- its own capability rather than
/// folded into ICompletableSource, and narrower than <see cref="IReadStateSource"/>.</summary>
public interface IMessageSource
{
    /// <summary>Marks one message as read or unread upstream. Permissions are checked
    /// by the caller -- a read-only provider never receives this call.</summary>
    Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct = default);
}
