using System.Collections.Generic;

namespace DevInbox.Providers.Imap;

/// <summary>
/// Just enough of one message to build its list row: folder, UID (plus the UID validity epoch
/// it was issued under), the RFC 822 headers, the threading fields, a bounded preview and
/// whether it carries an attachment.
/// </summary>
public sealed record MailHeader(
    string Folder,
    uint UidValidity,
    uint Uid,
    string? MessageId,
    string? InReplyTo,
    IReadOnlyList<string> References,
    string Subject,
    string FromAddress,
    string? FromName,
    DateTimeOffset Date,
    bool Seen,
    bool HasAttachments,
    string? Preview)
{
    /// <summary>Identifier built from folder + uidvalidity + uid.</summary>
    public string ItemId => $"{Folder}:{UidValidity}:{Uid}";
}
