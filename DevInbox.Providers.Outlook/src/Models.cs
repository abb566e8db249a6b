using System;
using System.Collections.Generic;

namespace DevInbox.Providers.Outlook;

public sealed record OutlookFolderInfo(string Path, string DisplayPath);

/// <summary>A mailbox (store) of the Outlook profile, as the mailbox picker lists it.</summary>
public sealed record OutlookMailboxInfo(string Name, bool IsDefault);

/// <summary>
/// One panel's mailbox settings. An empty Mailbox is the profile's default store.
/// </summary>
public sealed record OutlookMailboxOptions
{
    public string Mailbox { get; init; } = "";

    /// <summary>One row per conversation instead of one per mail.</summary>
    public bool ThreadView { get; init; }

    /// <summary>Whether Outlook is started in the background when it is not running.</summary>
    public bool StartOutlook { get; init; }

    /// <summary>At most this many of the newest mails are read per folder.</summary>
    public int MaxMessagesPerFolder { get; init; } = 2000;
}

public sealed record OutlookFolderSnapshot(
    string StoreId,
    string Name,
    bool? IsDeletedItems,
    IReadOnlyList<OutlookHeader> Headers);

/// <summary>
/// Record equality compares References by reference, not by contents, so two headers with the same
/// values may still be unequal.
/// </summary>
public sealed record OutlookHeader(
    string EntryId,
    string? MessageId,
    string? InReplyTo,
    IReadOnlyList<string> References,
    string? Subject,
    string? SenderName,
    string? SenderAddress,
    DateTimeOffset Date,
    bool Unread,
    bool HasAttachments,
    string? Preview);

public sealed record OutlookMessage(
    string? Subject,
    string From,
    IReadOnlyList<string> To,
    IReadOnlyList<string> Cc,
    DateTimeOffset Date,
    string? HtmlBody,
    string? TextBody,
    IReadOnlyList<OutlookAttachment> Attachments)
{
    /// <summary>
    /// Defaults to an empty dictionary, so readers can enumerate it without a null check when an
    /// initializer leaves it unset.
    /// </summary>
    public IReadOnlyDictionary<string, OutlookInlineImage> InlineImages { get; init; } =
        new Dictionary<string, OutlookInlineImage>();
}

public sealed record OutlookAttachment(
    int Index,
    string FileName,
    long? Size,
    string? ContentId);
