using System.Text.RegularExpressions;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using DevInbox.Core.Tracking;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace DevInbox.Providers.Imap;

/// <summary>
/// Source provider for IMAP mail accounts. Implements the source-agnostic provider API with
/// the visibility rules of an e-mail client: items are messages, read/unread is the standard
/// flag, deleting moves a message to the trash folder, and changes on the server are picked up
/// while the app is running using IMAP IDLE.
/// </summary>
public sealed partial class ImapProvider : ISourceProvider, IMessageSource, IDeletableSource, IAttachmentSource, IChangeNotifier, IAsyncDisposable
{
    /// <summary>Identifier of this provider; also the item-id prefix of its sources.</summary>
    public const string ProviderId = "imap";

    /// <summary>How many fully parsed messages are kept around for detail views and actions.</summary>
    private const int MessageCacheSize = 20;

    /// <summary>Largest inline image that is embedded into the preview.</summary>
    private const long MaxInlineImageBytes = 2_097_152;

    private readonly IMailConnectionFactory _factory;
    private readonly ICredentialStore _credentials;
    private readonly ILogger<ImapProvider> _logger;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, FolderCache> _folders = new(StringComparer.Ordinal);
    private readonly LinkedList<(string ItemId, MimeMessage Message)> _messages = new();
    private ImapAccountOptions? _options;
    private IMailStore? _store;
    private IReadOnlyList<string> _idleFolders = ["INBOX"];
    private CancellationTokenSource? _idleCts;
    private Task? _idleTask;
    private MailAuthenticationException? _loginFailure;
    private bool _trashKnown;
    private string? _trashFolder;
    private int _changePending;
    private static readonly TimeSpan ChangeDebounce = TimeSpan.FromMilliseconds(500);

    public ImapProvider(IMailConnectionFactory factory, ICredentialStore credentials, ILogger<ImapProvider> logger)
    {
        _factory = factory;
        _credentials = credentials;
        _logger = logger;
    }

    /// <inheritdoc />
    public event EventHandler<SourceChangedEventArgs>? SourcesChanged;

    /// <inheritdoc />
    public string Id => ProviderId;

    /// <inheritdoc />
    public string DisplayName => "IMAP";

    /// <inheritdoc />
    public ProviderKind Kind => ProviderKind.Message;

    /// <inheritdoc />
    public FilterSchema FilterSchema => FilterSchema.Mail;

    /// <summary>Currently configured account, or <c>null</c> when not set up.</summary>
    public ImapAccountOptions? Options => _options;

    /// <summary>Applies or replaces the account configuration; the credential is read from the store on demand.</summary>
    public void Configure(ImapAccountOptions? options, IReadOnlyList<string>? folders = null)
    {
        // Any Configure call, even with unchanged options, resumes refreshes paused by a rejected
        // login.
        _loginFailure = null;
        _idleFolders = folders ?? ["INBOX"];
        // Incomplete settings count as no account, so saving a half-filled form clears the
        // provider.
        options = options is { IsComplete: true } ? options : null;
        // Equal options keep the connection and caches; only the IDLE watch follows the new folder
        // list.
        if (options == _options)
        {
            EnsureIdle();
            return;
        }

        var previous = _store;
        StopIdle();
        _trashKnown = false;
        _trashFolder = null;
        lock (_lock)
        {
            _folders.Clear();
            _messages.Clear();
        }

        _options = options;
        _store = null;
        if (options != null)
        {
            var key = ImapAccountOptions.CredentialKeyFor(options.Username);
            // The delegate reads the password each time the store needs it, keyed by the username.
            _store = _factory.CreateStore(options, () => _credentials.GetPassword(key));
            EnsureIdle();
        }

        // The old store is disposed without awaiting, after the new one is in place, so Configure
        // stays synchronous.
        _ = previous?.DisposeAsync().AsTask();
    }

    /// <summary>
    /// Opens a temporary connection with unsaved values (password from the login form) to verify
    /// server, login and folders; the provider and its saved state are not touched.
    /// </summary>
    public async Task<IReadOnlyList<FolderCheck>> TestAccountAsync(
        ImapAccountOptions options, string? password, IReadOnlyList<string> folders, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The test store takes the unsaved password from the form and never reads the credential
        // store.
        var store = _factory.CreateStore(options, () => password);
        try
        {
            return await store.TestAsync(folders, ct).ConfigureAwait(false);
        }
        finally
        {
            await store.DisposeAsync();
        }
    }

    /// <inheritdoc />
    public async Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition? filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        var (store, options) = Require();
        if (_loginFailure is { } auth)
        {
            // Refreshes are paused while the server rejects the login; the panel keeps its
            // snapshot. Saving valid account settings resets this (Configure).
            throw new MailAuthenticationException(auth.Message + " Please check the account settings.", auth);
        }

        var headers = new List<MailHeader>();
        var errors = new List<SourceError>();
        foreach (var folder in source.Sources)
        {
            try
            {
                headers.AddRange(await SyncFolderAsync(
                    store, folder.Address,
                    Math.Min(source.MaxItems, options.MaxMessagesPerFolder), options.MaxPreviewsPerSync, ct)
                    .ConfigureAwait(false));
            }
            catch (MailAuthenticationException ex)
            {
                // The failure is stored before rethrowing, so later queries stop at the check
                // above without contacting the server.
                _loginFailure = ex;
                _logger.LogWarning("IMAP login failed; automatic refresh paused until the account settings change");
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // With a single folder the error goes to the caller. With several, the failed
                // folder is reported in errors and the other folders are still listed.
                if (source.Sources.Count == 1) throw;
                errors.Add(new SourceError(folder.Id, folder.Name, ex.Message));
                _logger.LogWarning("IMAP folder sync failed: {Error}", ex.GetType().Name);
            }
        }

        // Detection runs after the folder sync and, once it has succeeded, is skipped until the
        // account changes.
        await DetectTrashAsync(store, ct).ConfigureAwait(false);

        IReadOnlyList<WorkItem> list = options.ThreadView
            ? ToThreadItems(headers)
            : [.. headers.Select(ToWorkItem)];
        // In the grouped view the limit counts conversations, not messages.
        var items = list.OrderByDescending(i => i.Timestamp).Take(source.MaxItems).ToList();
        return new QueryResult(items, errors);
    }

    /// <summary>Loads the folder listing, header envelopes and preview text that differ from the cache.</summary>
    internal async Task<IReadOnlyList<MailHeader>> SyncFolderAsync(
        IMailStore store, string folder, int max, int maxPreviews, CancellationToken ct)
    {
        var status = await store.OpenFolderAsync(folder, ct).ConfigureAwait(false);
        FolderCache? cache;
        lock (_lock) _folders.TryGetValue(folder, out cache);

        // IMAP assigns uids in ascending order, so the highest max uids are the newest messages.
        // Cached uids outside this set are dropped below.
        var uids = (await store.SearchAllUidsAsync(folder, ct).ConfigureAwait(false))
            .OrderByDescending(u => u).Take(max).ToHashSet();

        Dictionary<uint, MailHeader> headers;
        List<uint> newUids;
        // A new UIDVALIDITY makes every cached uid meaningless, so the whole window is fetched
        // again instead of merged.
        if (cache == null || cache.UidValidity != status.UidValidity)
        {
            if (cache != null)
                _logger.LogInformation("UIDVALIDITY changed, reloading folder");
            newUids = uids.ToList();
            var loaded = await store.FetchHeadersAsync(folder, newUids, ct).ConfigureAwait(false);
            headers = loaded.ToDictionary(h => h.Uid);
        }
        else
        {
            List<uint> cached;
            // Read under the lock: a concurrent mark or delete changes the cached headers in place.
            lock (_lock)
            {
                newUids = uids.Where(u => !cache.Headers.ContainsKey(u)).ToList();
                // Cached messages that left the window or were expunged are not carried over.
                cached = cache.Headers.Keys.Where(uids.Contains).ToList();
                headers = new Dictionary<uint, MailHeader>(cached.Count + newUids.Count);
                foreach (var uid in cached) headers[uid] = cache.Headers[uid];
            }

            // Refreshes the seen flags of cached messages; skipped when the server's
            // mod-sequence has not changed since the last poll.
            ulong? changedSince = cache.ModSeq is { } cached64 && status.HighestModSeq is not null ? cached64 : null;
            // Without a cached or server mod-sequence, changedSince is null and the flags of all
            // cached messages are fetched on every sync.
            if (changedSince is null || status.HighestModSeq != cache.ModSeq)
            {
                var flags = await store.FetchSeenFlagsAsync(folder, cached, changedSince, ct).ConfigureAwait(false);
                foreach (var (uid, seen) in flags)
                    if (headers.TryGetValue(uid, out var h) && h.Seen != seen)
                        headers[uid] = h with { Seen = seen };
            }

            var fetched = await store.FetchHeadersAsync(folder, newUids, ct).ConfigureAwait(false);
            foreach (var h in fetched) headers[h.Uid] = h;
        }

        // Preview text only for new messages.
        var previewUids = newUids.Where(headers.ContainsKey).OrderByDescending(u => u).Take(maxPreviews).ToList();
        if (previewUids.Count > 0)
        {
            try
            {
                var previews = await store.FetchPreviewsAsync(folder, previewUids, ct).ConfigureAwait(false);
                foreach (var (uid, preview) in previews)
                    headers[uid] = headers[uid] with { Preview = preview };
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not MailAuthenticationException)
            {
                // Envelopes are enough; a server without preview support must not break the sync.
                _logger.LogInformation("IMAP preview fetch skipped: {Error}", ex.GetType().Name);
            }
        }

        // The cache is replaced as a whole, storing the mod-sequence that the next sync compares
        // against.
        cache = new FolderCache(status.UidValidity, status.HighestModSeq, headers);
        lock (_lock)
        {
            _folders[folder] = cache;
            return [.. cache.Headers.Values];
        }
    }

    /// <inheritdoc />
    public async Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        var header = FindHeader(item);
        var message = await GetMessageAsync(header, ct).ConfigureAwait(false);
        var detail = ToDetail(item, header, message);

        // The thread preview is built from cached envelopes; the few older messages are parsed
        // on demand and cached too, so reading a thread is quick after the first open.
        var thread = new List<ItemDetail>();
        // At most five earlier messages from any cached folder, newest chosen first, then listed
        // oldest first.
        foreach (var earlier in ThreadOf(header).Where(h => h.Date < header.Date)
                     .OrderByDescending(h => h.Date).Take(5).Reverse())
        {
            try
            {
                var earlierMessage = await GetMessageAsync(earlier, ct).ConfigureAwait(false);
                thread.Add(ToDetail(ToWorkItem(earlier), earlier, earlierMessage));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogInformation("Thread message could not be loaded: {Error}", ex.GetType().Name);
            }
        }

        return detail with { Thread = thread };
    }

    /// <inheritdoc />
    public async Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        try
        {
            var (store, _) = Require();
            var failed = (await store.TestAsync([.. source.Sources.Select(s => s.Address)], ct).ConfigureAwait(false))
                .Where(c => c.Error is not null).ToList();
            return failed.Count == 0
                ? ProviderHealth.Ok
                : new ProviderHealth(
                    HealthStatus.Degraded,
                    string.Join("; ", failed.Select(f => f.Folder + ": " + f.Error)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ProviderHealth(HealthStatus.Error, ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct)
    {
        var header = FindHeader(item);
        // The server is updated first; if it throws, the cached flag keeps its old value.
        await Require().Store.SetSeenAsync(header.Folder, header.Uid, read, ct).ConfigureAwait(false);
        lock (_lock)
        {
            if (_folders.TryGetValue(header.Folder, out var cache)
                && cache.Headers.TryGetValue(header.Uid, out var stored))
                cache.Headers[header.Uid] = stored with { Seen = read };
        }
    }

    /// <inheritdoc />
    public bool WillDeletePermanently(WorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // While the trash folder is still unknown, a delete counts as permanent, matching what
        // DeleteAsync does when detection finds nothing.
        return !_trashKnown || _trashFolder is null
            || string.Equals(item.SourceId, _trashFolder, StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public async Task<DeleteOutcome> DeleteAsync(WorkItem item, CancellationToken ct)
    {
        var (store, _) = Require();
        var header = FindHeader(item);
        // If detection fails, _trashFolder stays null and the delete below is permanent.
        if (!_trashKnown)
        {
            await DetectTrashAsync(store, ct).ConfigureAwait(false);
        }

        // Inside the trash folder a move target would be wrong, so delete permanently there.
        DeleteOutcome outcome;
        if (_trashFolder != null && !string.Equals(header.Folder, _trashFolder, StringComparison.OrdinalIgnoreCase))
        {
            await store.MoveAsync(header.Folder, header.Uid, _trashFolder, ct).ConfigureAwait(false);
            outcome = DeleteOutcome.MovedToTrash;
        }
        else
        {
            await store.DeletePermanentlyAsync(header.Folder, header.Uid, ct).ConfigureAwait(false);
            outcome = DeleteOutcome.DeletedPermanently;
        }

        lock (_lock)
        {
            if (_folders.TryGetValue(header.Folder, out var cache)) cache.Headers.Remove(header.Uid);
            // The next node is taken before removing, so unlinking does not end the walk.
            for (var node = _messages.First; node != null;)
            {
                var next = node.Next;
                if (node.Value.ItemId == header.ItemId) _messages.Remove(node);
                node = next;
            }
        }

        _logger.LogInformation("IMAP message deleted ({Outcome})", outcome);
        return outcome;
    }

    /// <summary>Looks for the account's trash folder once per connection.</summary>
    private async Task DetectTrashAsync(IMailStore store, CancellationToken ct)
    {
        if (_trashKnown) return;
        try
        {
            _trashFolder = await store.FindTrashFolderAsync(ct).ConfigureAwait(false);
            // Set only on success, so a failed detection is tried again on the next query or
            // delete.
            _trashKnown = true;
            _logger.LogInformation("IMAP trash folder {Found}",
                _trashFolder is null ? "not found (delete is permanent)" : "found");
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not MailAuthenticationException)
        {
            _logger.LogInformation("IMAP trash detection failed: {Error}", ex.GetType().Name);
        }
    }

    /// <inheritdoc />
    public async Task<Stream> OpenAttachmentAsync(WorkItem item, AttachmentInfo attachment, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        var message = await GetMessageAsync(FindHeader(item), ct).ConfigureAwait(false);
        // The attachment id is the index into message.Attachments, as numbered in ToDetail. A
        // non-numeric id throws FormatException.
        var index = int.Parse(attachment.Id, System.Globalization.CultureInfo.InvariantCulture);
        var entity = message.Attachments.ElementAtOrDefault(index)
            ?? throw new InvalidOperationException("Attachment not found.");
        var stream = new MemoryStream();
        // Entities that are neither a MimePart with content nor a MessagePart with a message yield
        // an empty stream.
        if (entity is MimePart part && part.Content != null)
            await part.Content.DecodeToAsync(stream, ct).ConfigureAwait(false);
        else if (entity is MessagePart inner && inner.Message != null)
            await inner.Message.WriteToAsync(stream, ct).ConfigureAwait(false);
        // Rewound so the caller reads from the start.
        stream.Position = 0;
        return stream;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        StopIdle();
        if (_store != null) await _store.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Builds a work item from a message header.</summary>
    internal static WorkItem ToWorkItem(MailHeader h) => new(
        ProviderId, h.Folder, h.ItemId,
        string.IsNullOrWhiteSpace(h.Subject) ? UiText.Pick("(kein Betreff)", "(no subject)") : h.Subject.Trim(),
        h.Date,
        h.FromName is null ? h.FromAddress : $"{h.FromName} <{h.FromAddress}>",
        null,
        h.Seen,
        [])
    {
        SeenKey = h.MessageId ?? h.ItemId,
        Preview = HtmlText.FirstLine(h.Preview, 200),
        HasAttachments = h.HasAttachments,
        SourceName = h.Folder,
    };

    /// <summary>
    /// Grouped view: consecutive messages of one conversation appear as a single item (newest
    /// message shown, unread dot when any message of the conversation is unread, attachment
    /// marker when any message has one). Grouping uses the IMAP thread algorithm over
    /// References, In-Reply-To and normalized subject.
    /// </summary>
    internal static IReadOnlyList<WorkItem> ToThreadItems(IReadOnlyList<MailHeader> headers)
    {
        var threads = MessageThreading.AssignThreads(headers
            .Select(h => new ThreadingInfo(h.ItemId, h.MessageId, h.InReplyTo, h.References, h.Subject)));
        // Every header has an entry in threads because the threading input was built from the same
        // list.
        return headers.GroupBy(h => threads[h.ItemId], StringComparer.Ordinal).Select(g =>
        {
            var newest = g.OrderByDescending(h => h.Date).First();
            var count = g.Count();
            return ToWorkItem(newest) with
            {
                IsRead = g.All(h => h.Seen),
                HasAttachments = g.Any(h => h.HasAttachments),
                Badges = count > 1
                    ? [new Badge(count.ToString(System.Globalization.CultureInfo.InvariantCulture), BadgeKind.Neutral, UiText.Pick("Nachrichten im Thread", "Messages in the thread"))]
                    : [],
            };
        }).ToList();
    }

    /// <summary>Builds the detail view from a parsed message with inlined inline images.</summary>
    internal static ItemDetail ToDetail(WorkItem item, MailHeader header, MimeMessage message)
    {
        var fields = new List<DetailField>
        {
            new("From", message.From.ToString()),
        };
        if (message.To.Count > 0) fields.Add(new DetailField("To", message.To.ToString()));
        if (message.Cc.Count > 0) fields.Add(new DetailField("Cc", message.Cc.ToString()));
        // A message without a Date header falls back to the envelope date from the header cache.
        fields.Add(DetailField.ForDate("Date", message.Date == default ? header.Date : message.Date));
        fields.Add(new DetailField("Folder", header.Folder));

        var attachments = message.Attachments.Select((a, i) => new AttachmentInfo(
            i.ToString(System.Globalization.CultureInfo.InvariantCulture),
            a.ContentDisposition?.FileName ?? a.ContentType.Name ?? (a is MessagePart ? "nachricht.eml" : "anhang"), null, a.ContentType.MimeType)).ToList();

        var html = EmbedInlineImages(message);

        // Without a text part, the plain-text body is derived from the HTML part.
        return new ItemDetail(item, fields, html, message.TextBody ?? HtmlText.ToPlainText(message.HtmlBody))
        {
            HasRemoteContent = HtmlText.HasRemoteResources(html),
            Attachments = attachments,
            Envelope = new MessageEnvelope(
                message.From.ToString(),
                [.. message.To.Select(a => a.ToString())],
                [.. message.Cc.Select(a => a.ToString())],
                message.Subject ?? string.Empty,
                message.Date),
        };
    }

    /// <summary>
    /// Embeds small inline images (<c>cid:</c> references) into the HTML preview as data URIs;
    /// the preview blocks external fetches and has no stream handler for <c>cid:</c> URLs.
    /// </summary>
    [GeneratedRegex("cid:(?<id>[^\"'\\s)>]+)", RegexOptions.IgnoreCase, matchTimeoutMilliseconds: 2000)]
    private static partial Regex CidReference();

    internal static string? EmbedInlineImages(MimeMessage message)
    {
        var html = message.HtmlBody;
        if (string.IsNullOrEmpty(html) || !html.Contains("cid:", StringComparison.OrdinalIgnoreCase))
            return html;
        var images = message.BodyParts.OfType<MimePart>()
            .Where(p => !string.IsNullOrEmpty(p.ContentId)
                && p.ContentType.MediaType.Equals("image", StringComparison.OrdinalIgnoreCase)
                && p.Content != null)
            .GroupBy(p => p.ContentId!.Trim('<', '>'), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        if (images.Count == 0)
            return html;
        try
        {
            return CidReference().Replace(html, match =>
            {
                // cid URLs may be percent-encoded, while the Content-ID header is not.
                var id = Uri.UnescapeDataString(match.Groups["id"].Value);
                if (!images.TryGetValue(id, out var part))
                    return match.Value;
                using var ms = new MemoryStream();
                part.Content!.DecodeTo(ms);
                // Images over MaxInlineImageBytes (2 × 1024 × 1024 bytes) keep their cid
                // reference.
                if (ms.Length > MaxInlineImageBytes)
                    return match.Value;
                return "data:" + part.ContentType.MimeType + ";base64,"
                    + Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
            });
        }
        catch (RegexMatchTimeoutException)
        {
            // When the pattern times out, the HTML is returned without any image embedded.
            return html;
        }
    }

    /// <summary>Maps a public detail back to the cached header (including folder validity check).</summary>
    private MailHeader FindHeader(WorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!TryParseItemId(item.Id, out var folder, out var uidValidity, out var uid))
            throw new InvalidOperationException("Invalid message id.");
        lock (_lock)
        {
            // The UIDVALIDITY check turns down ids handed out before the folder was reloaded,
            // because their uids may now point at other messages.
            if (_folders.TryGetValue(folder, out var cache)
                && cache.UidValidity == uidValidity
                && cache.Headers.TryGetValue(uid, out var header))
                return header;
        }
        throw new InvalidOperationException("The message is no longer available (folder was reloaded).");
    }

    /// <summary>Splits a message id into folder, UIDVALIDITY and uid.</summary>
    internal static bool TryParseItemId(string id, out string folder, out uint uidValidity, out uint uid)
    {
        folder = string.Empty;
        uidValidity = 0;
        uid = 0;
        var mid = id.LastIndexOf(':');
        // Folder names may contain ':', so the id is split at its last two colons. For example,
        // "Lists:dev:7:42" gives folder "Lists:dev", UIDVALIDITY 7 and uid 42. A result of -1 or 0
        // means there are fewer than two colons or the folder part is empty.
        var split = mid > 0 ? id.LastIndexOf(':', mid - 1) : -1;
        if (split <= 0) return false;
        folder = id[..split];
        return uint.TryParse(id.AsSpan(split + 1, mid - split - 1), System.Globalization.CultureInfo.InvariantCulture, out uidValidity)
            && uint.TryParse(id.AsSpan(mid + 1), System.Globalization.CultureInfo.InvariantCulture, out uid);
    }

    /// <summary>
    /// Other cached messages that belong to the same conversation as the given message,
    /// computed with the same algorithm as the thread view.
    /// </summary>
    private IEnumerable<MailHeader> ThreadOf(MailHeader header)
    {
        List<MailHeader> all;
        // A snapshot is taken under the lock; threading then runs on the copy without holding it.
        lock (_lock) all = _folders.Values.SelectMany(f => f.Headers.Values).ToList();
        var threads = MessageThreading.AssignThreads(all
            .Select(h => new ThreadingInfo(h.ItemId, h.MessageId, h.InReplyTo, h.References, h.Subject)));
        var thread = threads[header.ItemId];
        return all.Where(h => h.ItemId != header.ItemId && threads[h.ItemId] == thread);
    }

    /// <summary>Returns the parsed message, optimizing recent reads.</summary>
    private async Task<MimeMessage> GetMessageAsync(MailHeader header, CancellationToken ct)
    {
        lock (_lock)
        {
            for (var node = _messages.First; node != null; node = node.Next)
            {
                if (node.Value.ItemId != header.ItemId) continue;
                // Moving a hit to the front keeps the list ordered by last use.
                _messages.Remove(node);
                _messages.AddFirst(node);
                return node.Value.Message;
            }
        }

        var message = await Require().Store
            .GetMessageAsync(header.Folder, header.Uid, ct).ConfigureAwait(false);
        lock (_lock)
        {
            // Adding at the front and trimming from the back evicts the least recently used
            // message beyond MessageCacheSize.
            _messages.AddFirst((header.ItemId, message));
            while (_messages.Count > MessageCacheSize) _messages.RemoveLast();
        }
        return message;
    }

    /// <summary>Callback for the IDLE connection: asks the runtime to reload after a short moment.</summary>
    private void OnServerChange()
    {
        // Bursts of changes (new mail plus the flag updates of a delete move) are combined.
        if (Interlocked.Exchange(ref _changePending, 1) == 1) return;
        _ = Task.Delay(ChangeDebounce).ContinueWith(
            _ =>
            {
                // The flag is cleared before raising, so a change that arrives while handlers run
                // schedules a new reload.
                Volatile.Write(ref _changePending, 0);
                SourcesChanged?.Invoke(this, new SourceChangedEventArgs(null));
            },
            CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>Watches the inbox for changes starting from the current configuration.</summary>
    private void EnsureIdle()
    {
        // IDLE watches only INBOX, so it runs only when UseIdle is set and INBOX is among the
        // chosen folders, ignoring case.
        if (_store is null || _options is not { UseIdle: true }
            || !_idleFolders.Contains("INBOX", StringComparer.OrdinalIgnoreCase))
        {
            StopIdle();
            return;
        }
        // A watch that is still running is kept rather than started a second time.
        if (_idleTask is { IsCompleted: false }) return;

        _idleCts = new CancellationTokenSource();
        // The loop keeps the store it started with; a later Configure stops it through the token
        // instead of swapping the store underneath.
        var store = _store;
        var ct = _idleCts.Token;
        _idleTask = Task.Run(() => store.RunIdleAsync("INBOX", OnServerChange, ct), ct);
    }

    /// <summary>Ends the IDLE watch when no account is configured or settings change.</summary>
    private void StopIdle()
    {
        // Cancel only signals; the running loop is not awaited here.
        _idleCts?.Cancel();
        _idleCts = null;
        _idleTask = null;
    }

    /// <summary>The store together with the account configuration for actions that need both.</summary>
    private (IMailStore Store, ImapAccountOptions Options) Require()
    {
        if (_store is null || _options is null)
            throw new InvalidOperationException("Mail account not configured.");
        return (_store, _options);
    }

    /// <summary>Cached headers of a folder for one UIDVALIDITY.</summary>
    private sealed record FolderCache(
        uint UidValidity,
        ulong? ModSeq,
        Dictionary<uint, MailHeader> Headers);
}
