/*
 * Exposes the mails held in a DemoDataStore as inbox work items and message details. QueryAsync
 * gathers the mails of every configured source address, sorts them newest first and caps them at
 * MaxItems, while GetDetailAsync adds the store's thread for the selected mail. Marking read,
 * deleting and opening attachments all look the mail up again by the item's Id through Find, which
 * throws when the store no longer holds it. Deletion moves a mail to the Trash folder, or passes a
 * null target folder when the mail already sits in Trash. RaiseChanged lets other code raise
 * SourcesChanged for a panel.
 */
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;

namespace DevInbox.Providers.Demo;

/// <summary>
/// Demo e-mail provider: reads the mutable mail library in newest-first order.
/// Selecting a row additionally loads the conversation thread of the selected
/// message through <see cref="GetDetailAsync"/>.
/// </summary>
public sealed class DemoMailProvider : ISourceProvider, IMessageSource, IDeletableSource,
    IAttachmentSource, IChangeNotifier
{
    public const string ProviderId = "demo-mail";

    private const string TrashFolder = "Trash";

    private readonly DemoDataStore _store;

    public DemoMailProvider(DemoDataStore store) => _store = store;

    public string Id => ProviderId;
    public string DisplayName => "Demo-Mail";
    public ProviderKind Kind => ProviderKind.Message;
    public FilterSchema FilterSchema => FilterSchema.Mail;

    public Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Mails from all addresses are merged before sorting, so MaxItems caps the combined list,
        // not each address: two addresses with 30 mails each and MaxItems 50 give the 50 newest of
        // the 60.
        var items = source.Sources
            .SelectMany(s => _store.Mails(s.Address).Select(m => ToWorkItem(m, s.Name)))
            .OrderByDescending(i => i.Timestamp)
            .Take(source.MaxItems)
            .ToList();

        return Task.FromResult(new QueryResult(items, []));
    }

    public Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct)
    {
        var mail = Find(item);
        var target = ToDetail(mail, item);

        var thread = new List<ItemDetail>();
        // Each thread message is wrapped with its own Folder as the source name, because this
        // method has no panel source name to pass.
        thread.AddRange(_store.ThreadOf(mail)
            .Select(m => ToDetail(m, ToWorkItem(m, m.Folder))));

        // The with expression copies the detail for the selected mail and sets only its Thread.
        return Task.FromResult(target with
        {
            Thread = thread,
        });
    }

    public Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct) =>
        Task.FromResult(ProviderHealth.Ok);

    public Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct)
    {
        Find(item).Seen = read;
        return Task.CompletedTask;
    }

    public bool WillDeletePermanently(WorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // SourceId carries the mail's folder (see ToWorkItem), so only items listed from the Trash
        // folder count as permanent deletions.
        return item.SourceId == TrashFolder;
    }

    public Task<DeleteOutcome> DeleteAsync(WorkItem item, CancellationToken ct)
    {
        var permanent = WillDeletePermanently(item);
        // The decision is made before Find runs, so an unknown Id throws InvalidOperationException
        // before the store is asked to move anything.
        _store.MoveMail(Find(item).Id, permanent ? null : TrashFolder);
        return Task.FromResult(permanent ? DeleteOutcome.DeletedPermanently : DeleteOutcome.MovedToTrash);
    }

    public Task<Stream> OpenAttachmentAsync(WorkItem item, AttachmentInfo attachment, CancellationToken ct)
    {
        var mail = Find(item);
        // The attachment text is built in memory for each call from the mail subject, in one of
        // two wordings, and returned as UTF-8 bytes in a new stream.
        var content = UiText.Pick(
            $"Demo-Anhang zu \"{mail.Subject}\".\r\n",
            $"Demo attachment for \"{mail.Subject}\".\r\n");
        return Task.FromResult<Stream>(new MemoryStream(
            System.Text.Encoding.UTF8.GetBytes(content)));
    }

    internal void RaiseChanged(string panelId) =>
        SourcesChanged?.Invoke(this, new SourceChangedEventArgs(panelId));

    public event EventHandler<SourceChangedEventArgs>? SourcesChanged;

    /// <summary>
    /// SeenKey uses MessageId rather than Id. The preview first removes the store's Greeting by
    /// ordinal match, then keeps the first line, up to 200 characters.
    /// </summary>
    private WorkItem ToWorkItem(DemoMail m, string folderName) => new(
        ProviderId: ProviderId,
        SourceId: m.Folder,
        Id: m.Id,
        Title: m.Subject,
        Timestamp: m.Date,
        Author: SenderName(m.From),
        Url: null,
        IsRead: m.Seen,
        Badges: [])
    {
        SeenKey = m.MessageId,
        Preview = HtmlText.FirstLine(m.Body.Replace(_store.Greeting, "", StringComparison.Ordinal), 200),
        HasAttachments = m.HasAttachment,
        SourceName = folderName,
    };

    /// <summary>
    /// Sender, recipient and date appear as detail fields above the body.
    /// </summary>
    private static ItemDetail ToDetail(DemoMail m, WorkItem item)
    {
        // The envelope always lists exactly one recipient and no Cc, because a demo mail has a
        // single To value.
        var detail = new ItemDetail(
            item,
            [
                new DetailField("From", m.From, null),
                new DetailField("To", m.To, null),
                DetailField.ForDate("Date", m.Date),
            ],
            HtmlBody: null,
            TextBody: m.Body)
        {
            Envelope = new MessageEnvelope(
                From: m.From,
                To: [m.To],
                Cc: [],
                Subject: m.Subject,
                Date: m.Date),
        };

        // A mail with HasAttachment gets one fixed entry: id "1", 64 bytes, text/plain. Its
        // content comes from OpenAttachmentAsync.
        detail = detail with { Attachments = m.HasAttachment
            ? [new AttachmentInfo("1",
                UiText.Pick("Bericht.txt", "Report.txt"), 64, "text/plain")]
            : [] };

        return detail;
    }

    private static string SenderName(string address)
    {
        // For "Name <address>" this returns "Name" trimmed. If there is no '<', or the string
        // starts with '<', the whole string is returned.
        var at = address.IndexOf('<', StringComparison.Ordinal);
        return at > 0 ? address[..at].Trim() : address;
    }

    private DemoMail Find(WorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return _store.FindMail(item.Id)
            ?? throw new InvalidOperationException("Demo message not found.");
    }
}
