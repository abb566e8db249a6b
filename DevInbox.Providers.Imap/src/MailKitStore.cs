using System.Net.Security;
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace DevInbox.Providers.Imap;

/// <summary>
/// IMAP access backed by MailKit. One <see cref="ImapClient"/> per IMAP account, kept open and
/// selected folders cached. MailKit clients are not thread-safe, so every operation is serialized
/// behind a gate; a broken connection is dropped and re-established transparently.
/// </summary>
public sealed class MailKitStore : IMailStore, IAsyncDisposable
{
  /// <summary>
  /// Well-known names of the trash folder on servers that implement neither RFC 6154 special-use
  /// attributes nor COPYUID (Dovecot without <c>imap_copy</c>, many self-hosted servers). German
  /// variants included. Tried case-insensitively.
  /// </summary>
  private static readonly string[] TrashNames =
    ["Trash", "Deleted Items", "Deleted Messages", "Deleted", "Gelöschte Elemente", "Gelöschte Objekte", "Papierkorb"];

  /// <summary>
  /// Maximum number of UIDs per <c>UID FETCH</c> command, so a big sync does not put thousands of
  /// UIDs into a single command.
  /// </summary>
  private const int FetchBatchSize = 500;

  private readonly ImapAccountOptions _options;
  private readonly Func<string?> _password;
  private readonly ILogger<MailKitStore> _logger;
  private readonly SemaphoreSlim _gate = new(1, 1);
  private readonly Dictionary<string, IMailFolder> _folders = new(StringComparer.Ordinal);
  private ImapClient? _client;
  private bool _disposed;

  public MailKitStore(ImapAccountOptions options, Func<string?> password, ILogger<MailKitStore> logger)
  {
    _options = options;
    _password = password;
    _logger = logger;
  }

  /// <summary>
  /// Checks the server certificate on every connection this store opens; null keeps MailKit's
  /// default, which accepts only a certificate without errors.
  /// </summary>
  public RemoteCertificateValidationCallback? ServerCertificateValidationCallback { get; init; }

  public Task<FolderStatus> OpenFolderAsync(string folder, CancellationToken ct) =>
    RunAsync(async (client, token) =>
    {
      // reopen forces a fresh open so UidValidity and HighestModSeq reflect the server now, not
      // the earlier open.
      var mailFolder = await OpenAsync(client, folder, FolderAccess.ReadOnly, token, reopen: true).ConfigureAwait(false);
      // HIGHESTMODSEQ only counts changes on servers reporting the CONDSTORE capability; elsewhere it
      // stays 0 and must not reach the flag reconcile, or every message would look changed at once.
      var modseq = client.Capabilities.HasFlag(ImapCapabilities.CondStore) && mailFolder.HighestModSeq > 0
        ? mailFolder.HighestModSeq
        : (ulong?)null;
      return new FolderStatus(mailFolder.UidValidity, modseq);
    }, ct);

  public Task<IReadOnlyList<uint>> SearchAllUidsAsync(string folder, CancellationToken ct) =>
    RunAsync(async (client, token) =>
    {
      var mailFolder = await OpenAsync(client, folder, FolderAccess.ReadOnly, token).ConfigureAwait(false);
      // Excludes messages flagged \Deleted but not yet expunged.
      var uids = await mailFolder.SearchAsync(SearchQuery.NotDeleted, token).ConfigureAwait(false);
      return (IReadOnlyList<uint>)uids.Select(u => u.Id).ToList();
    }, ct);

  public Task<IReadOnlyList<MailHeader>> FetchHeadersAsync(string folder, IReadOnlyList<uint> uids, CancellationToken ct) =>
    RunAsync(async (client, token) =>
    {
      var mailFolder = await OpenAsync(client, folder, FolderAccess.ReadOnly, token).ConfigureAwait(false);
      var request = new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags |
                                     MessageSummaryItems.InternalDate | MessageSummaryItems.References |
                                     MessageSummaryItems.BodyStructure);
      var result = new List<MailHeader>(uids.Count);
      // Example: 1,234 UIDs go out as batches of 500, 500 and 234.
      foreach (var batch in uids.Chunk(FetchBatchSize))
      {
        // Callers pass bare UID numbers; they are paired with the folder's current UIDVALIDITY.
        var summaries = await mailFolder.FetchAsync(batch.Select(u => new UniqueId(mailFolder.UidValidity, u)).ToList(), request, token)
          .ConfigureAwait(false);
        result.AddRange(summaries.Select(s => ToHeader(folder, mailFolder.UidValidity, s)));
      }
      return (IReadOnlyList<MailHeader>)result;
    }, ct);

  public Task<IReadOnlyDictionary<uint, string>> FetchPreviewsAsync(string folder, IReadOnlyList<uint> uids, CancellationToken ct) =>
    RunAsync(async (client, token) =>
    {
      // An empty list returns before any server round trip.
      if (uids.Count == 0)
      {
        return (IReadOnlyDictionary<uint, string>)new Dictionary<uint, string>();
      }
      var mailFolder = await OpenAsync(client, folder, FolderAccess.ReadOnly, token).ConfigureAwait(false);
      var request = new FetchRequest(MessageSummaryItems.PreviewText | MessageSummaryItems.UniqueId);
      // Previews are fetched in one command without batching.
      var summaries = await mailFolder.FetchAsync(uids.Select(u => new UniqueId(mailFolder.UidValidity, u)).ToList(), request, token)
        .ConfigureAwait(false);
      // Messages with an empty or whitespace preview get no key in the result.
      return (IReadOnlyDictionary<uint, string>)summaries
        .Where(s => !string.IsNullOrWhiteSpace(s.PreviewText))
        .ToDictionary(s => s.UniqueId.Id, s => s.PreviewText!);
    }, ct);

  public Task<IReadOnlyDictionary<uint, bool>> FetchSeenFlagsAsync(
    string folder,
    IReadOnlyList<uint> uids,
    ulong? changedSince,
    CancellationToken ct) =>
    RunAsync(async (client, token) =>
    {
      if (uids.Count == 0)
      {
        return (IReadOnlyDictionary<uint, bool>)new Dictionary<uint, bool>();
      }
      var mailFolder = await OpenAsync(client, folder, FolderAccess.ReadOnly, token).ConfigureAwait(false);
      var request = new FetchRequest(MessageSummaryItems.Flags | MessageSummaryItems.UniqueId);
      if (changedSince is { } since)
      {
        // UID FETCH ... (CHANGEDSINCE n) - nur mit CONDSTORE zulässig.
        request.ChangedSince = since;
      }
      var result = new Dictionary<uint, bool>(uids.Count);
      foreach (var batch in uids.Chunk(FetchBatchSize))
      {
        var summaries = await mailFolder
          .FetchAsync(batch.Select(u => new UniqueId(mailFolder.UidValidity, u)).ToList(), request, token).ConfigureAwait(false);
        foreach (var summary in summaries)
        {
          // Only UIDs the server returned appear. With changedSince, unchanged messages are
          // absent. Missing flags count as unread.
          result[summary.UniqueId.Id] = summary.Flags is { } flags && flags.HasFlag(MessageFlags.Seen);
        }
      }
      return result;
    }, ct);

  public Task<MimeMessage> GetMessageAsync(string folder, uint uid, CancellationToken ct) =>
    RunAsync(async (client, token) =>
    {
      var mailFolder = await OpenAsync(client, folder, FolderAccess.ReadOnly, token).ConfigureAwait(false);
      return await mailFolder.GetMessageAsync(new UniqueId(mailFolder.UidValidity, uid), token).ConfigureAwait(false);
    }, ct);

  public Task SetSeenAsync(string folder, uint uid, bool seen, CancellationToken ct) =>
    RunAsync(async (client, token) =>
    {
      // Callers open the folder read-only for fetching; switch to read-write for the flag change.
      var mailFolder = await OpenAsync(client, folder, FolderAccess.ReadWrite, token).ConfigureAwait(false);
      // Silent suppresses the untagged FETCH the server would send back for the changed flags.
      var request = new StoreFlagsRequest(seen ? StoreAction.Add : StoreAction.Remove, MessageFlags.Seen) { Silent = true };
      await mailFolder.StoreAsync(new UniqueId(mailFolder.UidValidity, uid), request, token).ConfigureAwait(false);
      // The value only satisfies RunAsync<T>.
      return true;
    }, ct);

  public Task<string?> FindTrashFolderAsync(CancellationToken ct) =>
    RunAsync(async (client, token) =>
    {
      if (client.Capabilities.HasFlag(ImapCapabilities.SpecialUse))
      {
        // Returns null when no folder carries \Trash; the name search then runs.
        var bySpecialUse = client.GetFolder(SpecialFolder.Trash);
        if (bySpecialUse is not null)
        {
          return bySpecialUse.FullName;
        }
      }
      // Fallback: subfolders of the personal namespace and INBOX (Dovecot default layout).
      var candidates = new List<IMailFolder>();
      // Only the first personal namespace is searched.
      if (client.PersonalNamespaces.Count > 0)
      {
        candidates.AddRange(await client.GetFolder(client.PersonalNamespaces[0]).GetSubfoldersAsync(false, token).ConfigureAwait(false));
      }
      candidates.AddRange(await client.Inbox.GetSubfoldersAsync(false, token).ConfigureAwait(false));
      // The first match in candidate order wins: personal-namespace children come before INBOX
      // children. The order of TrashNames does not set the priority.
      return candidates
        .FirstOrDefault(f => TrashNames.Contains(f.Name, StringComparer.OrdinalIgnoreCase))?.FullName;
    }, ct);

  public Task MoveAsync(string folder, uint uid, string targetFolder, CancellationToken ct) =>
    RunAsync(async (client, token) =>
    {
      var source = await OpenAsync(client, folder, FolderAccess.ReadWrite, token).ConfigureAwait(false);
      // Looked up directly and not cached or opened; only the source must be selected.
      var target = await client.GetFolderAsync(targetFolder, token).ConfigureAwait(false);
      await source.MoveToAsync(new UniqueId(source.UidValidity, uid), target, token).ConfigureAwait(false);
      return true;
    }, ct);

  public Task DeletePermanentlyAsync(string folder, uint uid, CancellationToken ct) =>
    RunAsync(async (client, token) =>
    {
      var mailFolder = await OpenAsync(client, folder, FolderAccess.ReadWrite, token).ConfigureAwait(false);
      var id = new UniqueId(mailFolder.UidValidity, uid);
      await mailFolder.StoreAsync(id, new StoreFlagsRequest(StoreAction.Add, MessageFlags.Deleted) { Silent = true }, token)
        .ConfigureAwait(false);
      // UID EXPUNGE (RFC 4315) keeps the folder's other \Deleted messages untouched.
      if (client.Capabilities.HasFlag(ImapCapabilities.UidPlus))
      {
        await mailFolder.ExpungeAsync([id], token).ConfigureAwait(false);
      }
      else
      {
        // Without UIDPLUS this expunges every \Deleted message in the folder, not only this one.
        await mailFolder.ExpungeAsync(token).ConfigureAwait(false);
      }
      return true;
    }, ct);

  public async Task RunIdleAsync(string folder, Action onChange, CancellationToken ct)
  {
    // IDLE lives on its own connection so the pool's client stays free for sync and bodies.
    var delay = TimeSpan.FromSeconds(15);
    while (!ct.IsCancellationRequested)
    {
      using var client = new ImapClient();
      client.Timeout = (int)_options.Timeout.TotalMilliseconds;
      try
      {
        await ConnectAsync(client, ct).ConfigureAwait(false);
        if (!client.Capabilities.HasFlag(ImapCapabilities.Idle))
        {
          _logger.LogInformation("IMAP server does not support IDLE, polling only");
          // Leaves the method for good; no reconnect is attempted without IDLE.
          break;
        }
        // IMAP treats INBOX case-insensitively, so any casing maps to client.Inbox.
        var mailFolder = string.Equals(folder, "INBOX", StringComparison.OrdinalIgnoreCase)
          ? client.Inbox
          : await client.GetFolderAsync(folder, ct).ConfigureAwait(false);
        await mailFolder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
        // Count/flag changes (new mail, \Seen set elsewhere) notify the caller, which syncs.
        mailFolder.CountChanged += (_, _) => onChange();
        mailFolder.MessageFlagsChanged += (_, _) => onChange();
        mailFolder.MessageExpunged += (_, _) => onChange();
        // Reset only after the folder opened, so repeated failures keep growing the delay.
        delay = TimeSpan.FromSeconds(15); // clean session - reset back-off
        _logger.LogInformation("IMAP IDLE started");
        while (!ct.IsCancellationRequested)
        {
          using var done = CancellationTokenSource.CreateLinkedTokenSource(ct);
          done.CancelAfter(TimeSpan.FromMinutes(9)); // RFC 2177 - re-issue IDLE inside 30 min
          // done ends IDLE normally after 9 minutes; ct aborts it.
          await client.IdleAsync(done.Token, ct).ConfigureAwait(false);
          // A NOOP over the still-selected folder rides along with every re-issue, so server
          // notifications that arrived between two IDLE commands are processed.
          await client.NoOpAsync(ct).ConfigureAwait(false);
        }
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested)
      {
        break;
      }
      catch (MailAuthenticationException)
      {
        // Login failures end IDLE for good, since retrying with the same password cannot succeed.
        _logger.LogWarning("IMAP IDLE stopped: login failed");
        break;
      }
      catch (Exception ex) when (IsConnectionError(ex) || ex is ImapCommandException)
      {
        // Back off so a dead server does not turn IDLE into a tight reconnect loop.
        _logger.LogWarning("IMAP IDLE connection lost ({Error}), reconnect in {Delay}", ex.GetType().Name, delay);
      }
      try
      {
        await Task.Delay(delay, ct).ConfigureAwait(false);
      }
      catch (OperationCanceledException)
      {
        break;
      }
      // Doubling back-off capped at 300 s: 15, 30, 60, 120, 240, 300, 300…
      delay = TimeSpan.FromSeconds(Math.Min(300, delay.TotalSeconds * 2));
    }
  }

  /// <summary>
  /// Uses its own connection outside the gate. Connect or login failures propagate instead of being
  /// recorded per folder.
  /// </summary>
  public async Task<IReadOnlyList<FolderCheck>> TestAsync(IReadOnlyList<string> folders, CancellationToken ct)
  {
    using var client = new ImapClient();
    client.Timeout = (int)_options.Timeout.TotalMilliseconds;
    await ConnectAsync(client, ct).ConfigureAwait(false);
    var result = new List<FolderCheck>();
    foreach (var folder in folders)
    {
      try
      {
        var mailFolder = string.Equals(folder, "INBOX", StringComparison.OrdinalIgnoreCase)
          ? client.Inbox
          : await client.GetFolderAsync(folder, ct).ConfigureAwait(false);
        await mailFolder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
        result.Add(new FolderCheck(folder, mailFolder.Count, null));
      }
      catch (FolderNotFoundException)
      {
        result.Add(new FolderCheck(folder, null, "Folder not found"));
      }
      catch (ImapCommandException ex)
      {
        result.Add(new FolderCheck(folder, null, ex.Message));
      }
    }
    // Reached only if no other exception escaped the loop; otherwise the using block just disposes
    // the client.
    await client.DisconnectAsync(quit: true, ct).ConfigureAwait(false);
    return result;
  }

  /// <summary>
  /// Runs <paramref name="action"/> on the pooled connection and retries once over a fresh
  /// connection when the pooled one turns out to be broken.
  /// </summary>
  private async Task<T> RunAsync<T>(Func<ImapClient, CancellationToken, Task<T>> action, CancellationToken ct)
  {
    if (_disposed)
    {
      throw new ObjectDisposedException(nameof(MailKitStore));
    }
    try
    {
      // A gate disposed concurrently surfaces as this store's ObjectDisposedException.
      await _gate.WaitAsync(ct).ConfigureAwait(false);
    }
    catch (ObjectDisposedException)
    {
      throw new ObjectDisposedException(nameof(MailKitStore));
    }
    try
    {
      // An operation queued while the store was disposed gets the gate after the reset and must
      // not open a client that nothing closes.
      if (_disposed)
      {
        throw new ObjectDisposedException(nameof(MailKitStore));
      }
      // At most two attempts: a connection error on the first attempt resets and loops, while any
      // error on the second attempt, or any non-connection error, propagates. An action that broke
      // mid-command may therefore run twice, so a move or flag change can reach the server again
      // after the reconnect.
      for (var attempt = 1; ; attempt++)
      {
        var client = await EnsureConnectedAsync(ct).ConfigureAwait(false);
        try
        {
          return await action(client, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (attempt == 1 && IsConnectionError(ex) && !ct.IsCancellationRequested)
        {
          _logger.LogInformation("IMAP connection broken ({Error}), reconnecting", ex.GetType().Name);
          await ResetAsync().ConfigureAwait(false);
        }
      }
    }
    finally
    {
      try
      {
        _gate.Release();
      }
      catch
      {
        // Store wurde waehrend der Operation geschlossen.
      }
    }
  }

  private async Task<ImapClient> EnsureConnectedAsync(CancellationToken ct)
  {
    // A client that is connected but not authenticated is rebuilt as well.
    if (_client is { IsConnected: true, IsAuthenticated: true })
    {
      return _client;
    }
    await ResetAsync().ConfigureAwait(false);
    var client = new ImapClient();
    client.Timeout = (int)_options.Timeout.TotalMilliseconds;
    try
    {
      await ConnectAsync(client, ct).ConfigureAwait(false);
    }
    catch
    {
      // On a failed connect _client stays null after the reset, so the next call tries a full
      // connect again.
      client.Dispose();
      throw;
    }
    // Published only after a successful login.
    _client = client;
    return client;
  }

  private async Task ConnectAsync(ImapClient client, CancellationToken ct)
  {
    // Any value other than StartTls uses implicit TLS; there is no unencrypted mode.
    var secure = _options.ImapTls == MailTls.StartTls
      ? SecureSocketOptions.StartTls
      : SecureSocketOptions.SslOnConnect;
    client.ServerCertificateValidationCallback = ServerCertificateValidationCallback;
    await client.ConnectAsync(_options.ImapHost, _options.ImapPort, secure, ct).ConfigureAwait(false);
    var password = _password();
    // Checked after connecting, so a missing password surfaces as an authentication error. Callers
    // treat that as final, not as a connection error.
    if (string.IsNullOrEmpty(password))
    {
      throw new MailAuthenticationException("No password stored for this account.", null);
    }
    try
    {
      await client.AuthenticateAsync(_options.Username, password, ct).ConfigureAwait(false);
    }
    catch (MailKit.Security.AuthenticationException ex)
    {
      throw new MailAuthenticationException("Login failed: user name or password is wrong.", ex);
    }
    _logger.LogInformation("IMAP connected (capabilities: {Capabilities})", client.Capabilities);
  }

  private async Task ResetAsync()
  {
    // The cached folders belong to the client that produced them and must not be reused on a new
    // connection, so the cache is emptied even when there is no client.
    _folders.Clear();
    if (_client is null)
    {
      return;
    }
    await SafeDisconnectAsync(_client).ConfigureAwait(false);
    _client.Dispose();
    _client = null;
  }

  private static async Task SafeDisconnectAsync(ImapClient client)
  {
    try
    {
      if (client.IsConnected)
      {
        // Capped at 3 s so a dead server cannot stall a reset or disposal.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        await client.DisconnectAsync(quit: true, cts.Token).ConfigureAwait(false);
      }
    }
    catch (Exception ex) when (IsConnectionError(ex) || ex is OperationCanceledException)
    {
      // Connection already gone - nothing to disconnect.
    }
  }

  /// <summary>
  /// Holt den Ordner aus dem Cache und oeffnet ihn, wenn er geschlossen ist, die Zugriffsart nicht
  /// reicht oder <paramref name="reopen"/> gesetzt ist.
  /// </summary>
  private async Task<IMailFolder> OpenAsync(
    ImapClient client,
    string folder,
    FolderAccess access,
    CancellationToken ct,
    bool reopen = false)
  {
    if (!_folders.TryGetValue(folder, out var mailFolder))
    {
      // The cache key is ordinal, so "inbox" and "INBOX" are separate entries that share the same
      // folder object.
      mailFolder = string.Equals(folder, "INBOX", StringComparison.OrdinalIgnoreCase)
        ? client.Inbox
        : await client.GetFolderAsync(folder, ct).ConfigureAwait(false);
      _folders[folder] = mailFolder;
    }
    // A folder already open read-write stays read-write when read-only access is requested. Access
    // is only ever upgraded here, or replaced when reopen is set.
    if (reopen || !mailFolder.IsOpen || (access == FolderAccess.ReadWrite && mailFolder.Access != FolderAccess.ReadWrite))
    {
      await mailFolder.OpenAsync(access, ct).ConfigureAwait(false);
    }
    return mailFolder;
  }

  internal static MailHeader ToHeader(string folder, uint uidValidity, IMessageSummary s)
  {
    var envelope = s.Envelope;
    var from = envelope?.From.Mailboxes.FirstOrDefault();
    return new MailHeader(
      folder,
      uidValidity,
      s.UniqueId.Id,
      NormalizeId(envelope?.MessageId),
      NormalizeId(envelope?.InReplyTo),
      (IReadOnlyList<string>?)s.References?.Select(r => NormalizeId(r)!).ToList() ?? Array.Empty<string>(),
      envelope?.Subject ?? string.Empty,
      from?.Address ?? string.Empty,
      string.IsNullOrWhiteSpace(from?.Name) ? null : from.Name,
      envelope?.Date ?? s.InternalDate ?? DateTimeOffset.MinValue,
      s.Flags is { } flags && flags.HasFlag(MessageFlags.Seen),
      s.Attachments?.Any() is true,
      s.PreviewText?.Trim());
  }

  private static string? NormalizeId(string? id) =>
    string.IsNullOrWhiteSpace(id) ? null : id.Trim().Trim('<', '>');

  internal static bool IsConnectionError(Exception ex) =>
    ex is IOException or SocketException or ImapProtocolException or ServiceNotConnectedException
      or ServiceNotAuthenticatedException or ObjectDisposedException;

  public async ValueTask DisposeAsync()
  {
    if (_disposed)
    {
      return;
    }
    // The flag is set before waiting, so new calls fail fast while an in-flight operation finishes
    // under the gate.
    _disposed = true;
    try
    {
      try
      {
        // Waits for the running operation before disconnecting its client.
        await _gate.WaitAsync().ConfigureAwait(false);
      }
      catch (ObjectDisposedException)
      {
        // Double dispose.
      }
      try
      {
        await ResetAsync().ConfigureAwait(false);
      }
      finally
      {
        try
        {
          _gate.Release();
        }
        catch
        {
          // Best effort.
        }
        // Release before Dispose so a WaitAsync already queued on _gate is not left on a
        // disposed semaphore.
        try
        {
          _gate.Dispose();
        }
        catch
        {
          // Best effort.
        }
      }
    }
    catch
    {
      // Best effort - disposal happens on shutdown and must never throw.
    }
  }
}
