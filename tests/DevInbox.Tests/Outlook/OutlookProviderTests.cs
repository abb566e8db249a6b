/*
 * Runs OutlookProvider over a real OutlookComConnection whose application factory returns an
 * in-memory session built in the constructor. The session has a default store "Work" with nested
 * folders and mails at hour offsets from Day, a data file "Archive" and a public folders store.
 * Each test instance gets fresh fixtures and its own temp directory, which is handed to the
 * connection and removed in Dispose. Tests call the connection directly for mailbox and folder
 * listing, and the provider through Panel for queries. They assert on titles, read state, deletes
 * and attachment bytes.
 */
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using DevInbox.Providers.Outlook;
using Microsoft.Extensions.Logging.Abstractions;
using Outlook.Stub;

namespace DevInbox.Tests.Outlook;

/// <summary>
/// OutlookProvider over the real OutlookComConnection, handed a stand-in Outlook (stubs/Outlook):
/// a profile with the default mailbox "Work", a data file "Archive" and a public folders store.
/// </summary>
public sealed class OutlookProviderTests : IDisposable
{
    /// <summary>
    /// Base time: every ReceivedTime is Day plus an hour offset, so the offsets fix the
    /// newest-first order, Plan (4) before Build failed (3) before the reply (2) before its
    /// question (1).
    /// </summary>
    private static readonly DateTime Day = new(2026, 12, 1, 9, 0, 0);
    /// <summary>
    /// Content of the inline image; the detail test expects its Base64 form inlined as a data URI
    /// where the cid reference stood.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

    private readonly Store _work = new("Work");
    private readonly MailItem _build;
    /// <summary>
    /// A new GUID per instance keeps test runs from sharing the directory that Dispose deletes.
    /// </summary>
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "devinbox-outlook-" + Guid.NewGuid().ToString("N"));
    private readonly OutlookComConnection _connection;
    private readonly OutlookProvider _provider;

    public OutlookProviderTests()
    {
        // The store types passed here separate the data file from the public folders store, which
        // the mailbox listing is expected to leave out.
        var archive = new Store("Archive", exchangeStoreType: 3);
        archive.Inbox.Items.Add(Mail("Archived", 0));
        _work.Inbox.Folders.Add("Builds");
        // The defaultItemType argument is what keeps Calendar out of the mail-folder listing the
        // folder test expects.
        _work.GetRootFolder().Folders.Add("Calendar", defaultItemType: 1);
        var projects = _work.GetRootFolder().Folders.Add("Projects");
        projects.Folders.Add("Sub");

        // The question's message id is what the reply's InReplyTo and References point at. That
        // link lets the detail find it as the earlier mail and lets the threaded query fold both
        // into one row.
        _work.Inbox.Items.Add(Mail("Release date?", 1, id: "<q@example.org>"));
        var answer = _work.Inbox.Items.Add(new MailItem
        {
            Subject = "RE: Release date?", SenderName = "Bob", SenderSmtpAddress = "bob@example.org",
            SenderEmailAddress = "/o=Example/cn=bob", ReceivedTime = Day.AddHours(2), To = "Ann; Carl", CC = "Dora",
            InternetMessageId = "<a@example.org>", InReplyTo = "<q@example.org>", References = "<q@example.org>",
            HTMLBody = "<p>Friday.</p><img src=\"cid:chart@1\">", Body = "Friday.", UnRead = true,
        });
        // Its contentId matches the cid in HTMLBody, so the detail inlines it and leaves it out of
        // the attachment list, which therefore starts at id 2.
        answer.Attachments.Add(new Attachment("chart.png", Png, contentId: "<chart@1>", mimeType: "image/png"));
        answer.Attachments.Add(new Attachment("plan.pdf", [1, 2, 3]));
        // The type argument differs from the plain file above, yet the tests still expect it
        // listed as id 3 and opened back as its three bytes.
        answer.Attachments.Add(new Attachment("note.msg", [4, 5, 6], type: 5));
        // Kept in a field so tests can check UnRead on the stored item itself, not only on
        // re-queried results.
        _build = _work.Inbox.Items.Add(Mail("Build failed", 3));
        projects.Items.Add(Mail("Plan", 4));
        // The only mail in Deleted Items, which the delete test uses to reach a permanent delete.
        _work.DeletedItems.Items.Add(Mail("Old", 0));

        // The default store is listed last here; the listing test still expects it first, so that
        // order comes from the default flag, not from this array.
        var session = new NameSpace([archive, new Store("Public Folders", exchangeStoreType: 2), _work], _work);
        _connection = new OutlookComConnection(_temp, NullLogger<OutlookComConnection>.Instance, () => new Application(session));
        _provider = new OutlookProvider(_connection, NullLogger<OutlookProvider>.Instance);
        // StartOutlook = true lets the provider's calls create the application through the
        // factory.
        _provider.Configure(new OutlookMailboxOptions { StartOutlook = true });
    }

    public void Dispose()
    {
        _connection.Dispose();
        // Recursive, so any file left inside is removed together with the directory.
        if (Directory.Exists(_temp)) Directory.Delete(_temp, true);
    }

    /// <summary>
    /// These mails set only SenderEmailAddress, no SMTP address. The body is the subject plus "
    /// text", which the detail test reads back as the thread's text body.
    /// </summary>
    private static MailItem Mail(string subject, int hours, string? id = null) => new()
    {
        Subject = subject, SenderName = "Ann", SenderEmailAddress = "ann@example.org", ReceivedTime = Day.AddHours(hours),
        InternetMessageId = id, Body = subject + " text", UnRead = true,
    };

    /// <summary>
    /// Each folder path serves as id, name and address alike, so SourceName and error SourceIds
    /// equal the path given, e.g. "Projects".
    /// </summary>
    private static PanelSource Panel(params string[] folders)
        => new("outlook-1", OutlookProvider.ProviderId, [.. folders.Select(f => new SourceRef(f, f, f))]);

    /// <summary>
    /// Single throws unless exactly one item has that title, so a test fails on a missing or
    /// duplicated subject.
    /// </summary>
    private async Task<WorkItem> QueryOne(string subject, params string[] folders)
        => (await _provider.QueryAsync(Panel(folders), FilterDefinition.All, default)).Items.Single(i => i.Title == subject);

    [Fact]
    public async Task Lists_mailboxes_default_first_without_public_folders()
    {
        var mailboxes = await _connection.ListMailboxesAsync(startOutlook: true, default);

        // The public folders store is dropped and the default store comes ahead of Archive.
        Assert.Equal([new OutlookMailboxInfo("Work", true), new OutlookMailboxInfo("Archive", false)], mailboxes);
    }

    [Fact]
    public async Task Lists_mail_folders_inbox_subtree_first()
    {
        // An empty mailbox name lists the default store: Inbox and its subfolder first under the
        // id INBOX, then the rest with backslash paths, and no Calendar.
        var folders = await _connection.ListFoldersAsync("", startOutlook: true, default);

        Assert.Equal(
            [new("INBOX", "Inbox"), new(@"INBOX\Builds", @"Inbox\Builds"), new("Deleted Items", "Deleted Items"),
             new("Projects", "Projects"), new(@"Projects\Sub", @"Projects\Sub")],
            folders);
    }

    [Fact]
    public async Task Tests_folders_with_count_or_not_found_and_health_names_the_failing_one()
    {
        // Mailbox and folder names match regardless of case and accept "/" as separator. Inbox
        // counts its 3 mails and Projects/Sub 0, while "Nope" gets a null count and an error that
        // names it.
        var checks = await _connection.TestAsync("work", ["inbox", "Projects/Sub", "Nope"], startOutlook: true, default);

        Assert.Equal([("inbox", (int?)3, true), ("Projects/Sub", 0, true), ("Nope", null, false)],
            checks.Select(c => (c.Folder, c.ItemCount, c.Error is null)));
        Assert.Contains("Nope", checks[2].Error);
        // One failing folder is enough for Error even though INBOX works, and the message starts
        // with that folder's path.
        var health = await _provider.CheckHealthAsync(Panel("INBOX", "Nope"), default);
        Assert.Equal(HealthStatus.Error, health.Status);
        Assert.StartsWith("Nope: ", health.Message);
    }

    [Fact]
    public async Task Newest_mails_of_the_folders_flat_or_one_row_per_conversation()
    {
        // MaxItems = 3 cuts the four mails of INBOX and Projects to the newest three, so the
        // question at hour 1 drops out.
        var flat = await _provider.QueryAsync(Panel("INBOX", "Projects") with { MaxItems = 3 }, FilterDefinition.All, default);
        // The with-expression copies the current options and changes only ThreadView; Configure
        // applies the copy for the next query.
        _provider.Configure(_provider.Options with { ThreadView = true });
        var threaded = await _provider.QueryAsync(Panel("INBOX", "Projects"), FilterDefinition.All, default);

        Assert.Equal(["Plan", "Build failed", "RE: Release date?"], flat.Items.Select(i => i.Title));
        var answer = flat.Items[2];
        // The author joins sender name and SMTP address. SeenKey is the reply's message id without
        // its angle brackets.
        Assert.Equal(("Bob <bob@example.org>", "Projects", true, "a@example.org"), (answer.Author, flat.Items[0].SourceName, answer.HasAttachments, answer.SeenKey));
        // Without a cap, threading still yields three rows, because the question and its reply
        // collapse into the reply's row.
        Assert.Equal(["Plan", "Build failed", "RE: Release date?"], threaded.Items.Select(i => i.Title));
        // Only the conversation row has a badge, reading 2, the number of mails it holds.
        Assert.Equal(["2"], threaded.Items[2].Badges.Select(b => b.Text));
        Assert.Empty(threaded.Items[1].Badges);
    }

    [Fact]
    public async Task Detail_has_headers_inline_images_attachments_and_earlier_mails_of_the_thread()
    {
        var detail = await _provider.GetDetailAsync(await QueryOne("RE: Release date?", "INBOX"), default);

        // The To header's semicolon-separated names come back joined with ", ".
        Assert.Equal([("From", "Bob <bob@example.org>"), ("To", "Ann, Carl"), ("Cc", "Dora")],
            detail.Fields.Take(3).Select(f => (f.Label, f.Value)));
        // The cid reference is replaced by a data URI carrying the Base64 of Png.
        Assert.Contains("<img src=\"data:image/png;base64," + Convert.ToBase64String(Png) + "\">", detail.HtmlBody);
        // Ids follow attachment positions: the inline image holds 1 and is hidden, so the listed
        // ones are 2 and 3, each sized from its three bytes.
        Assert.Equal([("2", "plan.pdf", (long?)3), ("3", "note.msg", 3)], detail.Attachments.Select(a => (a.Id, a.FileName, a.Size)));
        // The earlier mail found through InReplyTo comes with its own plain body.
        Assert.Equal(["Release date?"], detail.Thread.Select(t => t.Item.Title));
        Assert.Equal("Release date? text", detail.Thread[0].TextBody);
    }

    [Fact]
    public async Task Marks_read_then_unread_and_saves_it_in_Outlook()
    {
        await _provider.MarkAsReadAsync(await QueryOne("Build failed", "INBOX"), true, default);
        var reread = await QueryOne("Build failed", "INBOX");
        await _provider.MarkAsReadAsync(reread, false, default);

        // reread was taken before the unread call and stays read, so MarkAsReadAsync does not
        // change the WorkItem it is given. The stored mail and a fresh query show the unread
        // state.
        Assert.True(reread.IsRead);
        Assert.True(_build.UnRead);
        Assert.False((await QueryOne("Build failed", "INBOX")).IsRead);
    }

    [Fact]
    public async Task Deletes_to_Deleted_Items_and_for_good_inside_it_as_announced()
    {
        // Both folders are queried together so each item carries the folder it came from, and that
        // folder decides the delete outcome.
        var result = await _provider.QueryAsync(Panel("INBOX", "Deleted Items"), FilterDefinition.All, default);
        var build = result.Items.Single(i => i.Title == "Build failed");
        var old = result.Items.Single(i => i.Title == "Old");

        Assert.False(_provider.WillDeletePermanently(build));
        Assert.Equal(DeleteOutcome.MovedToTrash, await _provider.DeleteAsync(build, default));
        Assert.True(_provider.WillDeletePermanently(old));
        Assert.Equal(DeleteOutcome.DeletedPermanently, await _provider.DeleteAsync(old, default));
        // Inbox drops from 3 mails to 2, and Deleted Items now holds only the moved mail, "Old"
        // being gone for good.
        Assert.Equal(2, _work.Inbox.Items.Count);
        Assert.Equal(["Build failed"], (await _provider.QueryAsync(Panel("Deleted Items"), FilterDefinition.All, default)).Items.Select(i => i.Title));
    }

    [Fact]
    public async Task Opens_attachments_by_value_and_through_a_temporary_file_that_is_removed()
    {
        var answer = await QueryOne("RE: Release date?", "INBOX");
        var detail = await _provider.GetDetailAsync(answer, default);

        // Zip pairs the listed attachments in order, plan.pdf and then note.msg, with their
        // expected bytes.
        foreach (var (attachment, expected) in detail.Attachments.Zip(new byte[][] { [1, 2, 3], [4, 5, 6] }))
        {
            using var stream = await _provider.OpenAttachmentAsync(answer, attachment, default);
            using var copy = new MemoryStream();
            await stream.CopyToAsync(copy);
            Assert.Equal(expected, copy.ToArray());
        }
        // Each stream is disposed at the end of its iteration, and by then any temporary file
        // written to open an attachment must be gone.
        Assert.Empty(Directory.GetFiles(_temp));
    }

    [Fact]
    public async Task Refuses_to_start_Outlook_unless_the_panel_allows_it()
    {
        // With no running application and startOutlook false, the connection throws instead of
        // creating one.
        var error = await Assert.ThrowsAsync<OutlookException>(() => _connection.ListMailboxesAsync(startOutlook: false, default));

        // The expected phrase goes through UiText.Pick with both wordings, so it matches whichever
        // one the current UI text uses.
        Assert.Contains(UiText.Pick("läuft nicht", "not running"), error.Message);
    }

    [Fact]
    public async Task A_failing_folder_of_several_is_reported_and_the_others_still_listed()
    {
        // The missing folder becomes an entry in Errors with its path as SourceId, and Projects
        // still yields its mail.
        var result = await _provider.QueryAsync(Panel("Projects", "Missing"), FilterDefinition.All, default);

        Assert.Equal(["Plan"], result.Items.Select(i => i.Title));
        Assert.Equal(["Missing"], result.Errors.Select(e => e.SourceId));
    }
}
