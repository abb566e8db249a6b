namespace DevInbox.Tests.Demo;

using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Providers.Demo;
using Microsoft.Extensions.Time.Testing;

public sealed class DemoProviderTests
{
    /// <summary>
    /// All demo timestamps derive from this fixed time.
    /// </summary>
    private readonly FakeTimeProvider _time = new(DateTimeOffset.Parse("2026-12-15T10:20:00Z"));
    private readonly DemoDataStore _store;

    /// <summary>
    /// Each test gets a fresh store, so changes made by one test never reach another.
    /// </summary>
    public DemoProviderTests() => _store = new(_time);

    private static Task<QueryResult> Query(ISourceProvider provider, PanelSource panel) =>
        provider.QueryAsync(panel, FilterDefinition.All, CancellationToken.None);

    [Fact]
    public async Task Mail_shows_threads_marks_read_deletes_via_trash_and_opens_the_attachment()
    {
        var mail = new DemoMailProvider(_store);
        var inbox = (await Query(mail, DemoCatalog.MailPanel)).Items;
        // Trash is queried as a source of the mail panel, replacing the inbox source.
        var trash = DemoCatalog.MailPanel with { Sources = [new SourceRef("Trash", "Trash", "Trash")] };

        Assert.Equal(["m2", "m1", "m3", "m5", "m4", "m6", "m7"], inbox.Select(i => i.Id));
        // The preview leaves out the greeting line.
        Assert.DoesNotContain("Hi,", inbox[0].Preview);
        var planning = await mail.GetDetailAsync(inbox[4], default);
        // The detail's thread spans folders: it shows a message in Trash and one in the inbox
        // besides the opened one.
        Assert.Equal([("m8", "Trash"), ("m5", "INBOX")], planning.Thread.Select(t => (t.Item.Id, t.Item.SourceId)));
        // The demo attachment's content includes the subject of its message.
        await using (var stream = await mail.OpenAttachmentAsync(planning.Item, Assert.Single(planning.Attachments), default))
            Assert.Contains(inbox[4].Title, new StreamReader(stream).ReadToEnd());

        // The message is marked read before it moves, so the trash check below shows the read
        // state travels with it.
        await mail.MarkAsReadAsync(inbox[1], true, default);
        Assert.False(mail.WillDeletePermanently(inbox[1]));
        // An inbox message is moved to Trash rather than deleted, and it leaves the inbox query.
        Assert.Equal(DeleteOutcome.MovedToTrash, await mail.DeleteAsync(inbox[1], default));
        Assert.DoesNotContain((await Query(mail, DemoCatalog.MailPanel)).Items, i => i.Id == "m1");
        var trashed = (await Query(mail, trash)).Items.Single(i => i.Id == "m1");
        Assert.True(trashed.IsRead);
        Assert.True(mail.WillDeletePermanently(trashed));
        // A message already in Trash is removed for good, leaving the two other trashed messages.
        Assert.Equal(DeleteOutcome.DeletedPermanently, await mail.DeleteAsync(trashed, default));
        Assert.Equal(["m8", "m9"], (await Query(mail, trash)).Items.Select(i => i.Id));
    }

    [Fact]
    public async Task Jira_searches_books_worklogs_and_keeps_read_state()
    {
        var jira = new DemoJiraProvider(_time);
        var panel = new PanelSource("demo-jira", DemoJiraProvider.ProviderId, [new SourceRef("q", "Mine", "assignee = currentUser()")]);

        var items = (await Query(jira, panel)).Items;
        Assert.Equal("OPS-412", items[0].Id);
        // The query is trimmed and matched without regard to case, and results come back in the
        // order shown.
        Assert.Equal(["OPS-412", "OPS-419", "OPS-402", "OPS-377"], (await jira.SearchAsync(" ops ", 10, CancellationToken.None)).Select(i => i.Id));
        // A two-letter query returns no results.
        Assert.Empty(await jira.SearchAsync("ab", 10, CancellationToken.None));

        await jira.AddWorklogAsync("DEV-231", _time.GetUtcNow(), TimeSpan.FromMinutes(30), null, CancellationToken.None);
        // Logging work on an unknown key throws instead of being ignored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => jira.AddWorklogAsync("NOPE-1", _time.GetUtcNow(), TimeSpan.FromMinutes(5), "x", CancellationToken.None));

        await jira.MarkAsReadAsync(items.Single(i => i.Id == "DEV-231"), true, default);
        // After DEV-231 is marked read, only OPS-419 is still unread, so the others start out
        // read.
        Assert.Equal(["OPS-419"], (await Query(jira, panel)).Items.Where(i => !i.IsRead).Select(i => i.Id));
        await jira.MarkAllAsReadAsync(panel, default);
        Assert.All((await Query(jira, panel)).Items, i => Assert.True(i.IsRead));
    }

    [Fact]
    public async Task Todoist_labels_priorities_as_Todoist_and_completing_removes_the_task()
    {
        var todoist = new DemoTodoistProvider(_store);
        var items = (await Query(todoist, DemoCatalog.TodoistPanel)).Items;

        // Priorities show as P1 to P3, and tasks without one have no badge. The order is not by
        // priority, since t5 comes first.
        Assert.Equal([("t5", ""), ("t1", "P1"), ("t2", "P2"), ("t3", ""), ("t4", "P3")],
            items.Select(i => (i.Id, string.Concat(i.Badges.Select(b => b.Text)))));
        Assert.Contains((await todoist.GetDetailAsync(items[1], default)).Fields, f => f.Value == "P1");

        // A completed task disappears, and marking all read affects the tasks that remain.
        await todoist.CompleteAsync(items[1], default);
        await todoist.MarkAllAsReadAsync(DemoCatalog.TodoistPanel, default);
        var after = (await Query(todoist, DemoCatalog.TodoistPanel)).Items;
        Assert.Equal(["t5", "t2", "t3", "t4"], after.Select(i => i.Id));
        Assert.All(after, i => Assert.True(i.IsRead));
    }

    [Fact]
    public async Task Feeds_fill_both_panels_with_badges_only_where_feeds_merge_and_keep_read_state()
    {
        var feeds = new DemoFeedProvider(_store);

        var dotnet = (await Query(feeds, DemoCatalog.FeedPanel1)).Items;
        var security = (await Query(feeds, DemoCatalog.FeedPanel2)).Items;

        // The first feed panel holds one feed, so its rows carry no badges.
        Assert.Equal(3, dotnet.Count);
        Assert.All(dotnet, i => Assert.Empty(i.Badges));
        // The second panel merges two feeds by time, so each row is badged with its feed's name.
        Assert.Equal([("cve-1", "CVE Watch"), ("adv-1", "Advisories"), ("cve-2", "CVE Watch"), ("adv-2", "Advisories")],
            security.Select(i => (i.Id, i.Badges.Single().Text)));
        var detail = await feeds.GetDetailAsync(security[0]);
        // The detail keeps the HTML body and a plain-text version of it.
        Assert.Equal(("<p>Crafted images can execute code.</p>", "Crafted images can execute code."), (detail.HtmlBody, detail.TextBody.Trim()));
        Assert.Equal(["Feed", "Author", "Published"], detail.Fields.Select(f => f.Label));

        await feeds.MarkAsReadAsync(security[0], true);
        Assert.True((await Query(feeds, DemoCatalog.FeedPanel2)).Items[0].IsRead);
        // Marking one row read changes only that row, and the other panel still has unread items.
        Assert.Contains((await Query(feeds, DemoCatalog.FeedPanel1)).Items, i => !i.IsRead);
    }

    [Fact]
    public async Task Calendar_panel_has_appointments_around_now_with_end_and_all_day()
    {
        var calendar = new DemoCalendarProvider(_time);
        var panel = new PanelSource(DemoCatalog.CalendarPanelId, DemoCalendarProvider.ProviderId, [new SourceRef("demo-work", "Work", "demo-work")]);

        var items = (await Query(calendar, panel)).Items;

        var now = _time.GetUtcNow();
        Assert.Equal(5, items.Count);
        Assert.True(items[0].IsAllDay);
        // The first row is an all-day entry that runs from today's midnight UTC to the next
        // midnight.
        Assert.Equal((now.Date, now.Date.AddDays(1)), (items[0].Timestamp.UtcDateTime, items[0].End!.Value.UtcDateTime));
        Assert.Contains(items, i => i.Timestamp <= now && now < i.End);
        // Demo appointments start out read and always end after they begin, and at least one is
        // running at the clock's time.
        Assert.All(items, i => Assert.True(i.IsRead && i.End > i.Timestamp));
        var detail = await calendar.GetDetailAsync(items[1]);
        Assert.Equal(["Start", "End", "Location", "Calendar"], detail.Fields.Select(f => f.Label));
    }

    [Fact]
    public async Task Simulator_tick_adds_an_item_now_and_raises_SourcesChanged_on_its_provider()
    {
        var mail = new DemoMailProvider(_store);
        var feeds = new DemoFeedProvider(_store);
        var todoist = new DemoTodoistProvider(_store);
        var raised = new List<(object? Sender, string? PanelId)>();
        foreach (var notifier in new IChangeNotifier[] { mail, feeds, todoist })
            notifier.SourcesChanged += (s, e) => raised.Add((s, e.PanelId));
        // The simulator writes new items into the shared store and raises SourcesChanged on the
        // provider that owns each one.
        using var simulator = new DemoSimulator(_store, _time, mail, feeds, todoist);

        // Advancing one second at a time up to 40 seconds catches the first arrival within its
        // stated window, and the loop stops as soon as an event is raised.
        simulator.Start();
        // The first arrival comes 20-40 s after Start; the next one not within 20 s of it.
        for (var second = 0; second < 40 && raised.Count == 0; second++)
            _time.Advance(TimeSpan.FromSeconds(1));
        // The first arrival is mail, and it is stamped with the clock's current time.
        Assert.Equal([(mail, "demo-mail")], raised);
        Assert.Equal(_time.GetUtcNow(), (await Query(mail, DemoCatalog.MailPanel)).Items[0].Timestamp);

        simulator.Tick();
        simulator.Tick();
        simulator.Tick();
        Assert.Equal([(mail, "demo-mail"), (todoist, "demo-todoist"), (feeds, "demo-feed-1"), (feeds, "demo-feed-2")], raised);
        Assert.Equal(_time.GetUtcNow(), (await Query(feeds, DemoCatalog.FeedPanel2)).Items[0].Timestamp);
    }
}
