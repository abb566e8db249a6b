/*
 * Exposes one Outlook mailbox, reached through IOutlookConnection, as panel sources whose folders
 * are read into work items, either one per message or one per conversation. QueryAsync stores each
 * folder's header snapshot in a shared per-folder cache. Detail, mark-read, delete and attachment
 * calls resolve an item id of the form "folder:entryId" back to a header in that cache, so they
 * can only find messages returned by the latest read of their folder. Full messages are fetched on
 * demand and kept in a small most-recently-used list. One lock guards both caches, and Configure
 * clears them when the mailbox changes.
 */
using System.Text.RegularExpressions;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using DevInbox.Core.Tracking;
using Microsoft.Extensions.Logging;

namespace DevInbox.Providers.Outlook;

/// <summary>
/// Reads the mails of one Outlook mailbox via <see cref="IOutlookConnection"/>.
/// One panel source is a folder path inside that mailbox.
/// </summary>
public sealed partial class OutlookProvider : ISourceProvider, IMessageSource, IDeletableSource, IAttachmentSource
{
    /// <summary>
    /// Written into every work item's ProviderId.
    /// </summary>
    public const string ProviderId = "outlook";

    /// <summary>
    /// Upper bound on full messages kept in _messages; GetMessageAsync drops the least recently
    /// used ones beyond it.
    /// </summary>
    private const int MessageCacheSize = 20;
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes; a larger inline image keeps its cid: reference in
    /// EmbedInlineImages.
    /// </summary>
    private const long MaxInlineImageBytes = 2 * 1024 * 1024;

    private readonly IOutlookConnection _outlook;
    private readonly ILogger<OutlookProvider> _logger;
    /// <summary>
    /// Guards both _folders and _messages; every await happens outside it.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Keyed by the folder address from the panel source, ignoring case, so "Inbox" and "inbox"
    /// share one entry.
    /// </summary>
    private readonly Dictionary<string, FolderCache> _folders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kept most recently used first and searched linearly by item id.
    /// </summary>
    private readonly LinkedList<(string Id, OutlookMessage Message)> _messages = [];
    /// <summary>
    /// Configure replaces this reference as a whole; QueryAsync reads it once so one query works
    /// with a single options object.
    /// </summary>
    private OutlookMailboxOptions _options = new();

    public OutlookProvider(IOutlookConnection outlook, ILogger<OutlookProvider> logger)
    {
        _outlook = outlook;
        _logger = logger;
    }

    public string Id => ProviderId;

    public string DisplayName => "Outlook";

    public ProviderKind Kind => ProviderKind.Message;

    public FilterSchema FilterSchema => FilterSchema.Mail;

    public OutlookMailboxOptions Options => _options;

    /// <summary>Applies the profile options.</summary>
    public void Configure(OutlookMailboxOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Only a change of mailbox, compared ignoring case, drops the caches; other option changes
        // keep cached headers and messages.
        if (!string.Equals(options.Mailbox, _options.Mailbox, StringComparison.OrdinalIgnoreCase))
        {
            lock (_lock)
            {
                // another mailbox: identical folder names would otherwise overlap
                _folders.Clear();
                _messages.Clear();
            }
        }
        _options = options;
    }

    public async Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A Configure call during the awaits below cannot mix two option sets within this query.
        var options = _options;
        var headers = new List<(string FolderId, string FolderName, OutlookHeader Header)>();
        var errors = new List<SourceError>();
        foreach (var folder in source.Sources)
        {
            try
            {
                // The per-folder limit is the smaller one: MaxItems 50 and MaxMessagesPerFolder
                // 200 read at most 50 headers.
                var snapshot = await _outlook.ReadFolderAsync(
                    options.Mailbox, folder.Address,
                    Math.Min(source.MaxItems, options.MaxMessagesPerFolder), options.StartOutlook, ct).ConfigureAwait(false);
                // Headers with the same EntryId collapse to the first one, which keeps
                // ToDictionary from throwing on duplicates.
                var cache = new FolderCache(
                    snapshot.StoreId,
                    snapshot.Name,
                    snapshot.IsDeletedItems,
                    snapshot.Headers.GroupBy(h => h.EntryId, StringComparer.Ordinal)
                        .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal));
                lock (_lock)
                {
                    // A successful read replaces the folder's whole cache, so messages that left
                    // the folder stop resolving in FindHeader.
                    _folders[folder.Address] = cache;
                }
                headers.AddRange(cache.Headers.Values.Select(h => (folder.Address, snapshot.Name, h)));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // With several folders, a failed one becomes a SourceError and the others still
                // contribute; cancellation is never caught here.
                if (source.Sources.Count == 1)
                {
                    throw; // a single folder is the whole source: its error is the result
                }
                errors.Add(new SourceError(folder.Id, folder.Name, ex.Message));
                // Only the exception type is logged; the message text goes into the SourceError.
                _logger.LogWarning("Outlook folder read failed: {Error}", ex.GetType().Name);
            }
        }
        IReadOnlyList<WorkItem> items = options.ThreadView
            ? ToThreadItems(headers)
            : new List<WorkItem>(headers.Select(h => ToWorkItem(h.FolderId, h.FolderName, h.Header)));
        // The cap applies again after merging: three folders with MaxItems 50 can give 150 items,
        // cut here to the newest 50.
        var capped = new List<WorkItem>(items.OrderByDescending(i => i.Timestamp).Take(source.MaxItems));
        return new QueryResult(capped, errors);
    }

    public async Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        (string folder, FolderCache cache, OutlookHeader header) = FindHeader(item);
        OutlookMessage message = await GetMessageAsync(folder, cache, header, ct).ConfigureAwait(false);
        ItemDetail detail = ToDetail(item, cache.Name, header, message);

        // preceding thread messages (best effort)
        var thread = new List<ItemDetail>();
        // Keeps the five latest messages dated before this one, then Reverse puts them oldest
        // first: earlier dates 1 to 8 give 4, 5, 6, 7, 8.
        foreach ((string earlierFolder, FolderCache earlierCache, OutlookHeader earlier) in
                 ThreadOf(folder, header).Where(t => t.Header.Date < header.Date)
                     .OrderByDescending(t => t.Header.Date).Take(5).Reverse())
        {
            // A thread message that fails to load is logged and left out; the main detail still
            // returns.
            try
            {
                OutlookMessage m = await GetMessageAsync(earlierFolder, earlierCache, earlier, ct).ConfigureAwait(false);
                thread.Add(ToDetail(ToWorkItem(earlierFolder, earlierCache.Name, earlier), earlierCache.Name, earlier, m));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogInformation("Thread message could not be loaded: {Error}", ex.GetType().Name);
            }
        }
        return detail with { Thread = thread };
    }

    public async Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        try
        {
            // All addresses are tested in one call; any folder with an Error makes the result
            // Error, listing "folder: error" pairs joined by "; ".
            IReadOnlyList<OutlookFolderCheck> folders = await _outlook.TestAsync(
                _options.Mailbox, [.. source.Sources.Select(s => s.Address)], _options.StartOutlook, ct).ConfigureAwait(false);
            var broken = folders.Where(c => c.Error is not null).ToList();
            return broken.Count == 0
                ? ProviderHealth.Ok
                : new ProviderHealth(HealthStatus.Error, string.Join("; ", broken.Select(f => f.Folder + ": " + f.Error)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Connection failures become an Error health result instead of an exception.
            return new ProviderHealth(HealthStatus.Error, ex.Message);
        }
    }

    public async Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct)
    {
        (string folder, FolderCache cache, OutlookHeader header) = FindHeader(item);
        // Outlook is updated first; the cache changes only after that call succeeds.
        await _outlook.SetUnreadAsync(header.EntryId, cache.StoreId, !read, ct).ConfigureAwait(false);
        lock (_lock)
        {
            // The folder is looked up again because a query may have replaced its cache during the
            // await.
            if (_folders.TryGetValue(folder, out FolderCache? current)
                && current.Headers.TryGetValue(header.EntryId, out OutlookHeader? known))
            {
                // Patches only the unread flag in place, so the next panel render reflects it
                // without reading the folder again.
                current.Headers[header.EntryId] = known with { Unread = !read }; // no full re-read
            }
        }
    }

    /// <summary>True unless the message's folder is known not to be a deleted-items folder.</summary>
    public bool WillDeletePermanently(WorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // SourceId is the folder address set by ToWorkItem; only an explicit false for
        // IsDeletedItems means a move to trash, while null and true both report permanent
        // deletion.
        lock (_lock)
        {
            // a folder we did not read before counts as permanent deletion
            return !(_folders.TryGetValue(item.SourceId, out FolderCache? cache) && cache.IsDeletedItems == false);
        }
    }

    public async Task<DeleteOutcome> DeleteAsync(WorkItem item, CancellationToken ct)
    {
        (string folder, FolderCache cache, OutlookHeader header) = FindHeader(item);
        await _outlook.DeleteAsync(header.EntryId, cache.StoreId, ct).ConfigureAwait(false);
        lock (_lock)
        {
            // Uses the current cache entry, which may differ from the one captured before the
            // await.
            if (_folders.TryGetValue(folder, out FolderCache? current))
            {
                current.Headers.Remove(header.EntryId);
            }
            // RemoveCachedMessage takes no lock itself and relies on being called inside this one.
            RemoveCachedMessage(ItemId(folder, header.EntryId));
        }
        // Decided from the cache captured before the delete; here only an explicit true reports
        // permanent deletion, so an unknown flag reports MovedToTrash.
        DeleteOutcome outcome = cache.IsDeletedItems == true
            ? DeleteOutcome.DeletedPermanently
            : DeleteOutcome.MovedToTrash;
        _logger.LogInformation("Outlook message deleted ({Outcome})", outcome);
        return outcome;
    }

    public async Task<Stream> OpenAttachmentAsync(WorkItem item, AttachmentInfo attachment, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        (_, FolderCache cache, OutlookHeader header) = FindHeader(item);
        // Attachment ids are the attachment index written as invariant digits by ToDetail;
        // int.Parse throws on any other id.
        int index = int.Parse(attachment.Id, System.Globalization.CultureInfo.InvariantCulture);
        // The stream wraps the downloaded bytes read-only.
        return new MemoryStream(await _outlook.GetAttachmentAsync(header.EntryId, cache.StoreId, index, ct).ConfigureAwait(false), false);
    }

    /// <summary>Stable panel item id of a message: folder path + EntryID.</summary>
    internal static string ItemId(string folder, string entryId) => folder + ":" + entryId;

    /// <summary>Folder\subfolder → display name: "Inbox" → "Posteingang"/"Inbox", else last segment.</summary>
    public static string FolderDisplayName(string folder)
    {
        IReadOnlyList<string> segments = OutlookFolders.Split(folder);
        // "Inbox" alone gives the localized inbox name, "Inbox\Projects" gives "Projects", and a
        // path with no segments is returned unchanged.
        return segments.Count == 1 && OutlookFolders.IsInbox(segments[0])
            ? UiText.Pick("Posteingang", "Inbox")
            : segments.Count == 0 ? folder : segments[^1];
    }

    /// <summary>Splits an item id into folder path and EntryID.</summary>
    internal static bool TryParseItemId(string id, out string folder, out string entryId)
    {
        // Splits at the last colon, so "A:B:C" gives folder "A:B" and entry "C"; a colon at index
        // 0 or at the end makes the id invalid.
        int colon = id.LastIndexOf(':');
        folder = colon > 0 ? id[..colon] : string.Empty;
        entryId = colon > 0 ? id[(colon + 1)..] : string.Empty;
        return colon > 0 && entryId.Length > 0;
    }

    /// <summary>Headers → work items; neither the body nor attachments are downloaded.</summary>
    internal static WorkItem ToWorkItem(string folder, string folderName, OutlookHeader h)
    {
        string id = ItemId(folder, h.EntryId);
        // A blank subject gets a localized placeholder; SeenKey prefers the trimmed Message-ID, so
        // one mail stored in two folders shares a seen key, and falls back to the item id.
        return new WorkItem(
            ProviderId: ProviderId,
            SourceId: folder,
            Id: id,
            Title: string.IsNullOrWhiteSpace(h.Subject) ? UiText.Pick("(kein Betreff)", "(no subject)") : h.Subject.Trim(),
            Timestamp: h.Date,
            Author: Sender(h.SenderName, h.SenderAddress),
            Url: null,
            IsRead: !h.Unread,
            Badges: Array.Empty<Badge>())
        {
            SeenKey = string.IsNullOrWhiteSpace(h.MessageId) ? id : h.MessageId.Trim(),
            Preview = HtmlText.FirstLine(h.Preview, 200),
            HasAttachments = h.HasAttachments,
            SourceName = folderName,
        };
    }

    /// <summary>One item per conversation; unread and attachment marks are summarized.</summary>
    internal static IReadOnlyList<WorkItem> ToThreadItems(IReadOnlyList<(string FolderId, string FolderName, OutlookHeader Header)> headers)
    {
        // Thread keys are looked up by the same item id that Threading builds, which the grouping
        // below indexes for every header.
        IReadOnlyDictionary<string, string> threads = MessageThreading.AssignThreads(
            headers.Select(h => Threading(h.FolderId, h.Header)));
        var items = new List<WorkItem>();
        foreach (var group in headers.GroupBy(h => threads[ItemId(h.FolderId, h.Header.EntryId)], StringComparer.Ordinal))
        {
            (string folder, string folderName, OutlookHeader header) = group.OrderByDescending(h => h.Header.Date).First();
            // A group of 3 gets a neutral badge "3"; a single message gets no badge.
            int count = group.Count();
            WorkItem item = ToWorkItem(folder, folderName, header) with
            {
                IsRead = group.All(h => !h.Header.Unread),
                HasAttachments = group.Any(h => h.Header.HasAttachments),
                Badges = count <= 1
                    ? []
                    : [new Badge(count.ToString(System.Globalization.CultureInfo.InvariantCulture), BadgeKind.Neutral, UiText.Pick("Nachrichten im Thread", "Messages in the thread"))],
            };
            items.Add(item);
        }
        return items;
    }

    /// <summary>Builds the detail header and body including cid-embedded inline images.</summary>
    internal static ItemDetail ToDetail(WorkItem item, string folderName, OutlookHeader header, OutlookMessage message)
    {
        // From is always listed; To and Cc only when non-empty.
        var fields = new List<DetailField> { new("From", message.From) };
        if (message.To.Count > 0) fields.Add(new DetailField("To", string.Join(", ", message.To)));
        if (message.Cc.Count > 0) fields.Add(new DetailField("Cc", string.Join(", ", message.Cc)));
        // A default message date falls back to the header date.
        fields.Add(DetailField.ForDate("Date", message.Date == default ? header.Date : message.Date));
        fields.Add(new DetailField("Folder", folderName));

        string? html = EmbedInlineImages(message.HtmlBody, message.InlineImages);
        // An attachment is hidden only when its ContentId is among the inline images and the HTML
        // references it via cid:, meaning it is already shown inline; all others stay listed with
        // their index as id.
        var attachments = message.Attachments
            .Where(a => a.ContentId is null || !message.InlineImages.ContainsKey(a.ContentId)
                        || message.HtmlBody?.Contains("cid:" + a.ContentId, StringComparison.OrdinalIgnoreCase) != true)
            .Select(a => new AttachmentInfo(a.Index.ToString(System.Globalization.CultureInfo.InvariantCulture), a.FileName, a.Size))
            .ToList();
        // Without a text body, the plain text is derived from the HTML.
        return new ItemDetail(item, fields, html, message.TextBody ?? HtmlText.ToPlainText(message.HtmlBody))
        {
            Attachments = attachments,
            Envelope = new MessageEnvelope(message.From, message.To, message.Cc, message.Subject, message.Date),
            HasRemoteContent = HtmlText.HasRemoteResources(html),
        };
    }

    /// <summary>Resolves cid: image references against the loaded inline images (≤2 MB each).</summary>
    internal static string? EmbedInlineImages(string? html, IReadOnlyDictionary<string, OutlookInlineImage> images)
    {
        // Returns the input unchanged, null included, when nothing could be replaced.
        if (string.IsNullOrEmpty(html) || images.Count == 0
            || html.Contains("cid:", StringComparison.OrdinalIgnoreCase) is false)
        {
            return html;
        }
        // Keys lose surrounding angle brackets, so an image stored as "<logo@x>" matches
        // "cid:logo@x", ignoring case.
        var byId = images.ToDictionary(i => i.Key.Trim('<', '>'), i => i.Value, StringComparer.OrdinalIgnoreCase);
        try
        {
            // Each id is URL-unescaped before lookup, so "cid:logo%40x" finds "logo@x"; unknown or
            // oversized images keep the original match text.
            return CidReference().Replace(html, match =>
                byId.TryGetValue(Uri.UnescapeDataString(match.Groups["id"].Value), out OutlookInlineImage? image)
                && image.Content.Length <= MaxInlineImageBytes
                    ? "data:" + image.MimeType + ";base64," + Convert.ToBase64String(image.Content)
                    : match.Value);
        }
        catch (RegexMatchTimeoutException)
        {
            return html; // absurd link density: show the raw body instead of stalling
        }
    }

    /// <summary>
    /// The id runs until a quote, whitespace, ')' or '&gt;'; the timeout applies to each regex
    /// operation on the body.
    /// </summary>
    [GeneratedRegex(@"cid:(?<id>[^""'\s)>]+)", RegexOptions.IgnoreCase, matchTimeoutMilliseconds: 2000)]
    private static partial Regex CidReference();

    /// <summary>
    /// ("Ann", "ann@x") gives "Ann &lt;ann@x&gt;"; a name equal to the address ignoring case gives
    /// just the address; one blank part gives the other; both blank give null.
    /// </summary>
    internal static string? Sender(string? name, string? address) => (string.IsNullOrWhiteSpace(name), string.IsNullOrWhiteSpace(address)) switch
    {
        (true, true) => null,
        (true, false) => address,
        (false, true) => name,
        _ => string.Equals(name, address, StringComparison.OrdinalIgnoreCase)
            ? address
            : name + " <" + address + ">",
    };

    /// <summary>
    /// Keyed by the same item id used for grouping and for thread lookups.
    /// </summary>
    private static ThreadingInfo Threading(string folder, OutlookHeader h) => new(
        ItemId(folder, h.EntryId),
        h.MessageId, h.InReplyTo, h.References, h.Subject);

    /// <summary>
    /// Malformed ids and messages missing from the latest folder snapshot both end in
    /// InvalidOperationException.
    /// </summary>
    private (string Folder, FolderCache Cache, OutlookHeader Header) FindHeader(WorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!TryParseItemId(item.Id, out string folder, out string entryId))
        {
            throw new InvalidOperationException("Invalid message id.");
        }
        lock (_lock)
        {
            if (_folders.TryGetValue(folder, out FolderCache? cache)
                && cache.Headers.TryGetValue(entryId, out OutlookHeader? header))
            {
                return (folder, cache, header);
            }
        }
        throw new InvalidOperationException(UiText.Pick(
            "Die Nachricht ist nicht mehr vorhanden (verschoben oder gelöscht).",
            "The message is no longer available (moved or deleted)."));
    }

    /// <summary>All cached messages of the conversation of the given item.</summary>
    private IEnumerable<(string Folder, FolderCache Cache, OutlookHeader Header)> ThreadOf(string folder, OutlookHeader header)
    {
        List<(string Folder, FolderCache Cache, OutlookHeader Header)> all;
        lock (_lock)
        {
            // The headers are copied under the lock so threading runs without holding it.
            all = _folders.SelectMany(f => f.Value.Headers.Values.Select(h => (f.Key, f.Value, h))).ToList();
        }
        IReadOnlyDictionary<string, string> threads = MessageThreading.AssignThreads(
            all.Select(t => Threading(t.Folder, t.Header)));
        string id = ItemId(folder, header.EntryId);
        // A concurrent query or Configure may have dropped the item from the cache since
        // FindHeader; it then has no thread to show.
        if (!threads.TryGetValue(id, out string? thread))
        {
            return [];
        }
        // Excludes the item itself and filters the local copy lazily, so the caller enumerates it
        // without the lock.
        return all.Where(t => ItemId(t.Folder, t.Header.EntryId) != id
            && threads[ItemId(t.Folder, t.Header.EntryId)] == thread);
    }

    private async Task<OutlookMessage> GetMessageAsync(string folder, FolderCache cache, OutlookHeader header, CancellationToken ct)
    {
        string id = ItemId(folder, header.EntryId);
        lock (_lock)
        {
            // A hit moves the node to the front, making it the last candidate for eviction.
            for (LinkedListNode<(string, OutlookMessage)>? node = _messages.First; node is not null; node = node.Next)
            {
                if (node.Value.Item1 == id)
                {
                    _messages.Remove(node);
                    _messages.AddFirst(node);
                    return node.Value.Item2;
                }
            }
        }
        // Fetched outside the lock; the result is inserted at the front afterwards.
        OutlookMessage message = await _outlook.GetMessageAsync(header.EntryId, cache.StoreId, ct).ConfigureAwait(false);
        lock (_lock)
        {
            _messages.AddFirst((id, message));
            // Trims from the tail, which holds the least recently used messages.
            while (_messages.Count > MessageCacheSize)
            {
                _messages.RemoveLast();
            }
        }
        return message;
    }

    private void RemoveCachedMessage(string id)
    {
        // Removes every node with the id, reading Next before removing the current node; the
        // caller must hold _lock.
        for (LinkedListNode<(string, OutlookMessage)>? node = _messages.First; node is not null;)
        {
            LinkedListNode<(string, OutlookMessage)>? next = node.Next;
            if (node.Value.Item1 == id)
            {
                _messages.Remove(node);
            }
            node = next;
        }
    }

    /// <summary>
    /// IsDeletedItems is null when the folder kind is unknown; Headers is mutated in place by
    /// MarkAsReadAsync and DeleteAsync under _lock.
    /// </summary>
    private sealed record FolderCache(string StoreId, string Name, bool? IsDeletedItems, Dictionary<string, OutlookHeader> Headers);
}
