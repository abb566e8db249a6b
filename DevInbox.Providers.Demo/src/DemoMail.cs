/*
 * Demo message with its message and reply IDs; only Seen can change after creation.
 */
namespace DevInbox.Providers.Demo;

internal sealed record DemoMail(string Id, string Folder, string MessageId, string? InReplyTo,
    string From, string To, string Subject, string Body, DateTimeOffset Date, bool HasAttachment)
{ public bool Seen { get; set; } }
