/*
 * Declares the asynchronous operations for listing Outlook mailboxes and folders, reading and
 * testing folders, and acting on single messages identified by entry ID.
 */
namespace DevInbox.Providers.Outlook;

/// <summary>
/// Provider-level Outlook access.
/// </summary>
public interface IOutlookConnection
{
    Task<IReadOnlyList<OutlookMailboxInfo>> ListMailboxesAsync(bool startOutlook, CancellationToken ct = default);
    Task<IReadOnlyList<OutlookFolderInfo>>  ListFoldersAsync(string? mailbox, bool startOutlook, CancellationToken ct = default);
    /// <summary>
    /// Unlike the listing calls, the cancellation token has no default here, so every caller must
    /// pass one.
    /// </summary>
    Task<OutlookFolderSnapshot>             ReadFolderAsync(string? mailbox, string? folder, int max, bool startOutlook, CancellationToken ct);
    Task<IReadOnlyList<OutlookFolderCheck>> TestAsync(string? mailbox, IReadOnlyList<string> folders, bool startOutlook, CancellationToken ct = default);
    /// <summary>
    /// Message-level calls identify a message by entryId plus an optional storeId, and take no
    /// startOutlook flag.
    /// </summary>
    Task<OutlookMessage>                    GetMessageAsync(string entryId, string? storeId, CancellationToken ct);
    Task                                    SetUnreadAsync(string entryId, string? storeId, bool unread, CancellationToken ct);
    Task                                    DeleteAsync(string entryId, string? storeId, CancellationToken ct);
    /// <summary>
    /// index selects one attachment of the message, and its content comes back as a byte array.
    /// </summary>
    Task<byte[]>                            GetAttachmentAsync(string entryId, string? storeId, int index, CancellationToken ct);
}
