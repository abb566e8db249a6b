/*
 * Runs ImapProvider end to end against the shared dovecot fixture: querying flat and threaded,
 * detail with inline images and attachments, read marks, delete to Trash, attachment download,
 * IDLE notifications, per-folder health and the pause after a rejected login. Every test works on
 * its own folder name because all tests in the class share one server and its mailboxes; only
 * INBOX and Trash are shared. Each builds its provider through the fixture, seeds mail with the
 * fixture's own client, and checks the result through the provider and, where it matters, the
 * server's view.
 */
using System.Globalization;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Providers.Imap;
using MailKit;
using MailKit.Search;
using MimeKit;
using MimeKit.Utils;

namespace DevInbox.Tests.Imap;

/// <summary>ImapProvider with the real MailKitStore against the fixture's dovecot.</summary>
public sealed class ImapProviderTests(DovecotFixture server) : IClassFixture<DovecotFixture>
{
    /// <summary>
    /// Fixed bytes used as image and attachment content so a round trip can be compared byte for
    /// byte; their meaning plays no part in the assertions.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// All mails are dated on one day and hour sets their order, so a later hour is newer. A reply
    /// copies the parent's Message-Id into In-Reply-To and References, which is what makes the two
    /// a thread.
    /// </summary>
    private static MimeMessage Mail(string subject, int hour, MimeMessage? replyTo = null, MimeEntity? body = null)
    {
        var message = new MimeMessage
        {
            Subject = subject,
            Date = new DateTimeOffset(2026, 3, 2, hour, 0, 0, TimeSpan.Zero),
            MessageId = MimeUtils.GenerateMessageId("example.test"),
            Body = body ?? new TextPart("plain") { Text = "Hello " + subject },
        };
        message.From.Add(new MailboxAddress("Alice", "alice@example.test"));
        message.To.Add(new MailboxAddress(null, DovecotFixture.User));
        if (replyTo is not null)
        {
            message.InReplyTo = replyTo.MessageId;
            message.References.Add(replyTo.MessageId!);
        }
        return message;
    }

    /// <summary>
    /// Each folder name serves as source id, title and query, and the panel caps results at 50.
    /// </summary>
    private static PanelSource Panel(params string[] folders) => new("panel", ImapProvider.ProviderId, [.. folders.Select(f => new SourceRef(f, f, f))], 50);

    /// <summary>A configured provider (right password) and the first query of the folders.</summary>
    private async Task<(ImapProvider Provider, IReadOnlyList<WorkItem> Items)> QueryAsync(string folder, bool threadView = false)
    {
        // Credentials hold the right password, so the first query logs in; the caller must dispose
        // the returned provider.
        var provider = server.Provider(new ImapCredentials(DovecotFixture.Password));
        provider.Configure(server.Options(threadView), [folder]);
        return (provider, (await provider.QueryAsync(Panel(folder), null, default)).Items);
    }

    [Fact]
    public async Task Testing_unsaved_settings_reports_a_wrong_password_and_names_a_missing_folder()
    {
        await using var provider = server.Provider(new ImapCredentials(null));
        // Uses the STARTTLS port, so this test covers the upgrade path while the rest use IMAPS.
        var options = server.Options() with { ImapPort = server.StartTlsPort, ImapTls = MailTls.StartTls };

        // The password passed here is used rather than the credential store, which holds null.
        await Assert.ThrowsAsync<MailAuthenticationException>(() => provider.TestAccountAsync(options, "wrong", ["INBOX"], default));
        var checks = await provider.TestAccountAsync(options, DovecotFixture.Password, ["INBOX", "Nowhere"], default);

        // A folder check fails on its own with a readable error instead of failing the whole test
        // call.
        Assert.Equal([("INBOX", null), ("Nowhere", "Folder not found")], checks.Select(c => (c.Folder, c.Error)));
        Assert.NotNull(checks[0].MessageCount);
    }

    [Fact]
    public async Task Query_lists_the_newest_mails_flat_or_threaded_and_sees_a_flag_set_by_another_client()
    {
        // The assertions compare display text, including the thread badge's label, so the UI
        // culture is fixed to English.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        var first = Mail("Build failed", 8);
        await server.SeedAsync("Query", first, Mail("Re: Build failed", 9, first), Mail("Lunch", 10));
        var (flat, items) = await QueryAsync("Query");
        await using var _ = flat;
        // Newest first by Date: hours 10, 9 and 8.
        Assert.Equal(["Lunch", "Re: Build failed", "Build failed"], items.Select(i => i.Title));
        Assert.All(items, i => Assert.False(i.IsRead));
        Assert.Equal("Alice <alice@example.test>", items[0].Author);

        await server.WithClientAsync(async client =>
        {
            var folder = await client.GetFolderAsync("Query");
            await folder.OpenAsync(FolderAccess.ReadWrite);
            // The last argument asks for the silent form, so the change is made by the other
            // client alone and the provider learns of it only by querying again.
            await folder.AddFlagsAsync(await folder.SearchAsync(SearchQuery.SubjectContains("Lunch")), MessageFlags.Seen, true);
            return true;
        });
        // A second query on the same provider must show the server's new flag rather than an
        // earlier answer.
        items = (await flat.QueryAsync(Panel("Query"), null, default)).Items;
        Assert.Equal([true, false, false], items.Select(i => i.IsRead));

        var (threaded, threads) = await QueryAsync("Query", threadView: true);
        await using var __ = threaded;
        // Threaded, the original and its reply become one entry shown by the newer message, while
        // Lunch stays alone; with three mails that leaves two entries.
        Assert.Equal(["Lunch", "Re: Build failed"], threads.Select(i => i.Title));
        // The thread of two carries a count badge; a one-message thread has none.
        Assert.Equal(new Badge("2", BadgeKind.Neutral, "Messages in the thread"), Assert.Single(threads[1].Badges));
        Assert.Empty(threads[0].Badges);
    }

    [Fact]
    public async Task Detail_embeds_inline_images_and_lists_attachments()
    {
        var body = new BodyBuilder { HtmlBody = "<p>Chart</p><img src=\"cid:chart@test\">", TextBody = "Chart" };
        // Linked by Content-Id, the image is referenced from the HTML and is not an attachment.
        body.LinkedResources.Add("chart.png", Png, new ContentType("image", "png")).ContentId = "chart@test";
        body.Attachments.Add("notes.txt", "Minutes"u8.ToArray(), new ContentType("text", "plain"));
        await server.SeedAsync("Detail", Mail("Report", 8, body: body.ToMessageBody()));
        var (provider, items) = await QueryAsync("Detail");
        await using var _ = provider;
        Assert.True(items[0].HasAttachments);

        var detail = await provider.GetDetailAsync(items[0], default);

        // The cid: reference is replaced by the image's bytes as a base64 data URI, so the body
        // renders without fetching parts.
        Assert.Contains("<img src=\"data:image/png;base64," + Convert.ToBase64String(Png) + "\">", detail.HtmlBody);
        Assert.Equal("Chart", detail.TextBody);
        // Only notes.txt is listed, with id "0", the inline image being excluded.
        Assert.Equal([new AttachmentInfo("0", "notes.txt", null, "text/plain")], detail.Attachments);
        Assert.Equal("Report", detail.Envelope?.Subject);
    }

    [Fact]
    public async Task Mark_read_and_unread_reaches_the_server()
    {
        await server.SeedAsync("Marks", Mail("Standup", 8));
        var (provider, items) = await QueryAsync("Marks");
        await using var _ = provider;

        await provider.MarkAsReadAsync(items[0], true, default);
        // Checked through a separate client, so the flag really reached the server and not just
        // the provider.
        Assert.Equal([("Standup", true)], await server.ListAsync("Marks"));
        Assert.True((await provider.QueryAsync(Panel("Marks"), null, default)).Items[0].IsRead);

        await provider.MarkAsReadAsync(items[0], false, default);
        Assert.Equal([("Standup", false)], await server.ListAsync("Marks"));
    }

    [Fact]
    public async Task Delete_moves_to_Trash_and_deletes_for_good_inside_Trash()
    {
        await server.SeedAsync("Deletes", Mail("Old newsletter", 8));
        var (provider, items) = await QueryAsync("Deletes");
        await using var _ = provider;

        // Outside Trash, delete is not permanent; the Trash folder exists because the config
        // creates it with the \Trash special use.
        Assert.False(provider.WillDeletePermanently(items[0]));
        Assert.Equal(DeleteOutcome.MovedToTrash, await provider.DeleteAsync(items[0], default));
        Assert.Empty(await server.ListAsync("Deletes"));
        // Contains rather than Equal because Trash is shared by all tests; the moved mail stays
        // unread.
        Assert.Contains(("Old newsletter", false), await server.ListAsync("Trash"));

        // Queries Trash so the item refers to the message's new place, since the original item
        // pointed into Deletes.
        var trashed = (await provider.QueryAsync(Panel("Trash"), null, default)).Items.Single(i => i.Title == "Old newsletter");
        Assert.True(provider.WillDeletePermanently(trashed));
        Assert.Equal(DeleteOutcome.DeletedPermanently, await provider.DeleteAsync(trashed, default));
        Assert.DoesNotContain(("Old newsletter", false), await server.ListAsync("Trash"));
    }

    [Fact]
    public async Task Open_attachment_gives_its_decoded_content()
    {
        var body = new BodyBuilder { TextBody = "See attached" };
        // An octet-stream attachment travels transfer-encoded, so equality with Png proves the
        // stream is decoded.
        body.Attachments.Add("data.bin", Png, new ContentType("application", "octet-stream"));
        await server.SeedAsync("Attachments", Mail("Numbers", 8, body: body.ToMessageBody()));
        var (provider, items) = await QueryAsync("Attachments");
        await using var _ = provider;
        var detail = await provider.GetDetailAsync(items[0], default);

        await using var stream = await provider.OpenAttachmentAsync(items[0], detail.Attachments[0], default);

        var copy = new MemoryStream();
        await stream.CopyToAsync(copy);
        Assert.Equal(Png, copy.ToArray());
    }

    [Fact]
    public async Task New_mail_in_INBOX_raises_SourcesChanged_through_IDLE()
    {
        await using var provider = server.Provider(new ImapCredentials(DovecotFixture.Password));
        // Continuations run asynchronously so completing the task from the event handler does not
        // run the test body on the provider's IDLE thread.
        var changed = new TaskCompletionSource<SourceChangedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        provider.SourcesChanged += (_, e) => changed.TrySetResult(e);
        provider.Configure(server.Options(useIdle: true), ["INBOX"]);

        // IDLE starts in the background: mail until it has seen one (at most 10 s).
        for (var i = 0; i < 10 && !changed.Task.IsCompleted; i++)
        {
            await server.SeedAsync("INBOX", Mail("Ping " + i, 8));
            await Task.WhenAny(changed.Task, Task.Delay(1000));
        }

        // The 1 ms wait throws if no event came during the loop. A null PanelId means the change
        // is not tied to one panel.
        Assert.Null((await changed.Task.WaitAsync(TimeSpan.FromMilliseconds(1))).PanelId);
    }

    [Fact]
    public async Task Health_names_the_failing_folder_and_a_query_still_lists_the_others()
    {
        await server.SeedAsync("Health", Mail("Weekly", 8));
        var (provider, _) = await QueryAsync("Health");
        await using var __ = provider;

        // Health is Degraded, not Error, because only one of two folders fails, and the message
        // names it.
        var health = await provider.CheckHealthAsync(Panel("Health", "Gone"), default);
        var result = await provider.QueryAsync(Panel("Health", "Gone"), null, default);

        Assert.Equal(new ProviderHealth(HealthStatus.Degraded, "Gone: Folder not found"), health);
        Assert.Equal(["Weekly"], result.Items.Select(i => i.Title));
        // The missing folder becomes an error for its source while Weekly is still listed.
        Assert.Equal("Gone", Assert.Single(result.Errors).SourceId);
    }

    [Fact]
    public async Task After_a_rejected_login_refreshes_make_no_server_call_until_the_settings_change()
    {
        await server.SeedAsync("Login", Mail("Invoice", 8));
        var credentials = new ImapCredentials("wrong");
        await using var provider = server.Provider(credentials);
        provider.Configure(server.Options(), ["Login"]);

        await Assert.ThrowsAsync<MailAuthenticationException>(() => provider.QueryAsync(Panel("Login"), null, default));
        // Each read is a login attempt, so an unchanged count after the second query shows the
        // provider refused without contacting the server.
        var reads = credentials.Reads;
        await Assert.ThrowsAsync<MailAuthenticationException>(() => provider.QueryAsync(Panel("Login"), null, default));
        Assert.Equal(reads, credentials.Reads);

        credentials.Password = DovecotFixture.Password;
        // Configuring again clears the pause; with the right password stored the next query logs
        // in.
        provider.Configure(server.Options(), ["Login"]);
        Assert.Equal(["Invoice"], (await provider.QueryAsync(Panel("Login"), null, default)).Items.Select(i => i.Title));
    }
}
