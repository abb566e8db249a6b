/*
 * Records that carry one work item's detail: labelled fields, HTML and plain-text bodies,
 * attachments, and an optional envelope with sender, recipients, subject and date. A detail can
 * hold further details as its thread.
 */
using System.Globalization;

namespace DevInbox.Core.Models;

public sealed record ItemDetail(
    WorkItem Item,
    IReadOnlyList<DetailField> Fields,
    string? HtmlBody,
    string TextBody)
{
    public IReadOnlyList<AttachmentInfo> Attachments { get; init; } = Array.Empty<AttachmentInfo>();

    /// <summary>
    /// Each thread entry is a full ItemDetail, so threads can nest. Like Attachments, it defaults
    /// to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<ItemDetail> Thread { get; init; } = Array.Empty<ItemDetail>();

    public MessageEnvelope? Envelope { get; init; }

    public bool HasRemoteContent { get; init; }
}

public sealed record DetailField(string Label, string Value, DateTimeOffset? Date = null)
{
    /// <summary>
    /// The date is written into Value as an invariant round-trip ("o") string, and the original
    /// value is kept in Date.
    /// </summary>
    public static DetailField ForDate(string label, DateTimeOffset date, bool dateOnly = false)
        => new(label, date.ToString("o", CultureInfo.InvariantCulture), date) { DateOnly = dateOnly };

    public bool DateOnly { get; init; }
}

public sealed record AttachmentInfo(string Id, string FileName, long? Size, string ContentType = "application/octet-stream");

public sealed record MessageEnvelope(
    string From,
    IReadOnlyList<string> To,
    IReadOnlyList<string> Cc,
    string Subject,
    DateTimeOffset Date);
