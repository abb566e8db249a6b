using System.Globalization;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Providers.Bookmarks;
using DevInbox.Providers.Demo;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using DevInbox.Providers.Rss;
using DevInbox.Tests.Jira;
using DevInbox.Tests.Rss;
using Microsoft.Extensions.Logging.Abstractions;
using static DevInbox.Tests.Shell.ViewModels.DemoRun;

namespace DevInbox.Tests.Shell.ViewModels;

/// <summary>The shell's jobs through MainViewModel and its panels, over the demo providers and real ones fed by fake servers.</summary>
public sealed class MainViewModelTests
{
    /// <summary>
    /// Startup check: every panel named in the demo settings exists, and each one loads without any
    /// row counting as new.
    /// </summary>
    [Fact]
    public async Task Start_builds_every_demo_panel_from_the_settings_and_fills_it_with_nothing_new()
    {
        // Start builds the panels from the demo settings; the rows still load after it returns,
        // hence the Until below.
        using var run = new DemoRun().Start();

        // Both lists are sorted before comparing, so the order in which panels are created does
        // not matter.
        Assert.Equal(new[]
        {
            DemoCatalog.MailPanelId, DemoCatalog.FeedPanel1Id, DemoCatalog.FeedPanel2Id, DemoCatalog.CalendarPanelId,
            BookmarkModule.DemoPanelId, StockTickerModule.DemoPanelId, DemoCatalog.JiraPanelId, DemoCatalog.TodoistPanelId,
        }.Order(), run.Host.Panels.Select(p => p.Id).Order());
        // Waits until every panel has rows and reports Ok, so the later assertions see fully
        // loaded panels.
        await Until(() => run.Host.Panels.All(p => p.AllRows.Count > 0 && p.Status == HealthStatus.Ok));
        // The first load is a baseline: nothing in it is highlighted, so the total new count
        // starts at zero.
        Assert.Equal(0, run.Host.TotalNewCount);
        Assert.DoesNotContain(run.Host.Panels.SelectMany(p => p.AllRows), r => r.IsNew);
        Assert.Equal(L.T("App_TitleDemo"), run.Host.WindowTitle);
        // The Today view is the first dock item.
        Assert.Same(run.Host.Today, run.Host.DockItems[0]);
        Assert.False(run.Host.IsWelcomeVisible);
        // The second mail tab's name may come back as "Ungelesen" or "Unread"; mapping the first
        // to the second lets the assertion accept either.
        Assert.Equal([L.T("Filter_All"), "Unread", "Build"], run.Panel(DemoCatalog.MailPanelId).Tabs.Select(t => t.Name).Select(n => n == "Ungelesen" ? "Unread" : n));
    }

    [Fact]
    public async Task Global_search_shows_local_hits_then_the_remote_ones_and_opens_a_hit()
    {
        // JiraRun uses a real Jira provider against a fake server that answers with tickets P-1
        // and P-2, and P-9 only for a text search.
        using var run = new JiraRun();
        run.Host.Initialize();
        var panel = run.Host.Panels.Single();
        // The panel must hold both tickets before searching, because the first search results come
        // from loaded rows.
        await Until(() => panel.AllRows.Count == 2);

        run.Host.SearchText = "Sum";
        // Local hits appear at once, before any time passes, with P-2 ahead of P-1.
        Assert.Equal(["P-2", "P-1"], run.Host.SearchResults.Select(r => r.Id));
        Assert.True(run.Host.IsSearchOpen);
        // The remote search only starts once 400 ms of fake time have passed after typing, so no
        // request is sent before this advance.
        run.Shell.Time.Advance(TimeSpan.FromMilliseconds(400));
        // The remote hit P-9 is appended after the two local hits and lands at index 2.
        await Until(() => run.Host.SearchResults.Count == 3);
        var remote = run.Host.SearchResults[2];
        Assert.Equal("P-9", remote.Id);
        // The request body containing "text ~" shows that the remote search went to the server as
        // a text query.
        Assert.Contains(run.Kit.Server.Requests, r => r.Body.Contains("text ~", StringComparison.Ordinal));

        // Opening a remote hit creates a document whose panel is the panel that searched, even
        // though P-9 is not one of its rows.
        run.Host.OpenSearchResultCommand.Execute(remote);
        var detail = Assert.Single(run.Host.Documents);
        Assert.Equal(("P-9", panel), (detail.Item.Id, detail.Panel));
        Assert.Same(detail, run.Host.ActiveContent);
        // Opening a hit also clears the search text and closes the search popup.
        Assert.Equal((string.Empty, false), (run.Host.SearchText, run.Host.IsSearchOpen));
    }

    [Fact]
    public async Task A_panel_is_added_through_the_source_picker_edited_its_connection_edited_and_removed_after_confirming()
    {
        using var run = new TodoistRun(new() { ["GET /api/v1/tasks?project_id=p1&limit=200"] = $$"""{"results":[{{TodoistRun.TaskJson("1")}}],"next_cursor":null}""" });
        run.Host.Initialize();
        var tasks = run.Host.Panels.Single();
        await Until(() => tasks.AllRows.Count == 1);
        var dialogs = run.Shell.Dialogs;

        // Preset answers: the source picker chooses the bookmark provider with no account, and the
        // naming prompt returns "Links".
        dialogs.Pick = new DataSourcePick(BookmarkProvider.ProviderId, null);
        dialogs.Rename = "Links";
        run.Host.AddDataSourceCommand.Execute(null);
        Assert.Contains(dialogs.Offered, c => c.Key == TodoistModule.ProviderId && c.Accounts.Any(a => a.Id == "acc"));
        var links = run.Host.Panels.Single(p => p.Name == "Links");

        dialogs.Rename = "Docs";
        links.EditSettingsCommand.Execute(null);
        Assert.Equal("Docs", links.Name);
        tasks.EditConnectionCommand.Execute(null);
        // Editing a connection passes the dialog the same object held in settings, not a copy, so
        // edits in the dialog land directly in settings.
        Assert.Same(run.Shell.Settings.Current.TodoistConnections()[0], Assert.Single(dialogs.EditedConnections));
        Assert.Contains(tasks, run.Host.Panels);

        // With the confirmation answered no, removing the panel keeps it. With yes, it is removed.
        // Both attempts ask, which gives two questions.
        dialogs.ConfirmAnswer = false;
        links.RemoveCommand.Execute(null);
        Assert.Contains(links, run.Host.Panels);
        dialogs.ConfirmAnswer = true;
        links.RemoveCommand.Execute(null);
        Assert.Equal([tasks], run.Host.Panels);
        Assert.Equal(2, dialogs.Asked.Count);
        // Settings are reloaded from disk, which shows that the removal was saved and not only
        // applied in memory.
        Assert.Empty(ShellUnderTest.LoadSettings(run.Shell.Paths, run.Shell.Modules).Current.BookmarkPanels());
    }

    [Fact]
    public async Task Refresh_one_or_all_brings_new_data_and_a_bad_source_is_shown_as_its_panel_error()
    {
        using var run = new DemoRun();
        // The link is added to the settings before Start, so the panel loads it as one of its
        // sources.
        run.Settings.BookmarkPanels()[0].Items.Add(BookmarkNode.Link("Broken", "not a url"));
        run.Start();
        var bookmarks = run.Panel(BookmarkModule.DemoPanelId);
        // A bad link degrades the panel and is listed as a source error prefixed with the link's
        // title. It is not a panel-wide error.
        Assert.Equal(HealthStatus.Degraded, bookmarks.Status);
        Assert.True(bookmarks.HasSourceErrors);
        Assert.StartsWith("Broken: ", bookmarks.SourceErrorsText);
        Assert.False(bookmarks.HasPanelError);

        var mail = run.Panel(DemoCatalog.MailPanelId);
        var (mails, todo) = (mail.AllRows.Count, run.Panel(DemoCatalog.TodoistPanelId));
        var tasks = todo.AllRows.Count;
        Assert.Equal(DemoMailProvider.ProviderId, run.Store.SimulateArrival());
        // A single-panel refresh reloads only that panel, and the new mail shows up as one more
        // row.
        mail.RequestRefreshCommand.Execute(null);
        await Until(() => mail.AllRows.Count == mails + 1);

        Assert.Equal(DemoTodoistProvider.ProviderId, run.Store.SimulateArrival());
        run.Host.RefreshAllCommand.Execute(null);
        await Until(() => todo.AllRows.Count == tasks + 1);
    }

    [Fact]
    public async Task New_rows_stay_highlighted_for_the_set_seconds_seen_counted_in_the_title_and_flash_while_inactive()
    {
        using var run = new DemoRun();
        run.Settings.MailAccounts()[0].FlashTaskbar = true;
        // Highlights clear after 5 seconds of visible time. FlashTaskbar on the first mail account
        // makes arrivals there request a flash.
        run.Settings.Highlight.ClearAfterVisibleSeconds = 5;
        run.Start();
        var mail = run.Panel(DemoCatalog.MailPanelId);
        mail.IsShown = true;
        var flashes = 0;
        run.Host.FlashRequested += (_, _) => flashes++;
        // The app is inactive, so the arrival below triggers a flash, and the highlight clock does
        // not run.
        run.Host.IsAppActive = false;

        run.Simulator.Tick();
        await Until(() => flashes == 1 && !mail.IsLoading);
        var arrived = Assert.Single(mail.AllRows, r => r.IsNew);
        Assert.Equal("(1) " + L.T("App_TitleDemo"), run.Host.WindowTitle);
        // Ten seconds pass while the app is inactive, and the row stays new: only time while the
        // app is active counts.
        run.Host.Tick(TimeSpan.FromSeconds(10));
        Assert.True(arrived.IsNew);
        run.Host.IsAppActive = true;
        // Once active, 4 seconds leave the highlight on and the fifth clears it, matching the
        // 5-second setting. The "(1) " prefix then leaves the title.
        run.Host.Tick(TimeSpan.FromSeconds(4));
        Assert.True(arrived.IsNew);
        run.Host.Tick(TimeSpan.FromSeconds(1));
        Assert.False(arrived.IsNew);
        Assert.Equal(L.T("App_TitleDemo"), run.Host.WindowTitle);

        run.Simulator.Tick();
        var todo = run.Panel(DemoCatalog.TodoistPanelId);
        await Until(() => run.Host.TotalNewCount == 1);
        // Marking all seen clears the panel's new count and also drops the host total.
        todo.MarkAllSeenCommand.Execute(null);
        Assert.Equal((0, 0), (todo.NewCount, run.Host.TotalNewCount));
        Assert.Equal(1, flashes);
    }

    [Fact]
    public async Task A_shown_ticket_updated_at_the_source_is_highlighted_as_changed_until_seen()
    {
        using var run = new JiraRun();
        run.Host.Initialize();
        var panel = run.Host.Panels.Single();
        await Until(() => panel.AllRows.Count == 2 && !panel.IsLoading);
        var row = panel.AllRows.Single(r => r.Id == "P-1");

        // The search route now returns P-1 with a later updated timestamp, so the next refresh
        // sees the ticket as changed.
        run.Kit.Server.On("POST /jira/rest/api/2/search", $$"""{"total":2,"issues":[{{JiraTestKit.Issue("P-1", "2026-03-02T08:50:00.000+0000")}},{{JiraTestKit.Issue("P-2", "2026-03-02T08:10:00.000+0000")}}]}""");
        panel.RequestRefresh();
        await Until(() => row.IsChanged && !panel.IsLoading);
        // A changed row also counts as new and adds to the host total.
        Assert.Equal((true, 1), (row.IsNew, run.Host.TotalNewCount));

        // Marking all seen clears the changed state as well as the new count.
        panel.MarkAllSeenCommand.Execute(null);
        Assert.False(row.IsChanged);
        Assert.Equal(0, run.Host.TotalNewCount);
    }

    [Fact]
    public async Task A_mail_opens_with_fields_thread_and_attachments_risky_ones_asked_first_and_is_read_after_the_delay()
    {
        using var run = new DemoRun().Start();
        var mail = run.Panel(DemoCatalog.MailPanelId);
        var row = mail.AllRows.Single(r => r.Id == "m1");

        mail.OpenCommand.Execute(row);
        var detail = Assert.Single(run.Host.Documents);
        // The document opens at once, but its Detail loads asynchronously, so the fields and
        // thread are checked only after it arrives.
        await Until(() => detail.Detail is not null);
        Assert.NotEmpty(detail.Fields);
        Assert.Contains("Jonas", Assert.Single(detail.Thread).Header);
        Assert.Contains("main", detail.Html);
        var attachment = Assert.Single(detail.Attachments);

        // With the confirmation answered no, opening the ".cmd" copy asks first and launches
        // nothing.
        run.Shell.Dialogs.ConfirmAnswer = false;
        await detail.OpenAttachmentCommand.ExecuteAsync(attachment with { FileName = "log.cmd" });
        Assert.Single(run.Shell.Dialogs.Asked);
        Assert.Empty(run.Shell.Launchers.Opened);
        // The original attachment opens and is written to a file whose content is then checked.
        await detail.OpenAttachmentCommand.ExecuteAsync(attachment);
        var file = Assert.Single(run.Shell.Launchers.Opened);
        Assert.Contains("Demo", File.ReadAllText(file));

        Assert.False(row.IsRead);
        // The row is marked read only after the delay has passed in fake time. Three seconds are
        // advanced here.
        run.Shell.Time.Advance(TimeSpan.FromSeconds(3));
        await Until(() => row.IsRead);
        // Opening the same row again reuses the existing document and does not add a second one.
        mail.OpenCommand.Execute(row);
        Assert.Single(run.Host.Documents);
        detail.CloseCommand.Execute(null);
        Assert.Empty(run.Host.Documents);
        // Closing the document deletes the attachment file it wrote.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task A_feed_entry_opens_as_the_article_the_panel_asks_for_switches_to_web_page_or_feed_text_and_opens_in_the_browser()
    {
        using var folder = new ShellFolder();
        var http = new RssHttp();
        http.Routes["https://blog.example.com/feed"] = _ => RssHttp.Text("""
            <rss version="2.0"><channel><title>Blog</title><item><guid>p1</guid><title>Post</title>
            <link>https://blog.example.com/post</link><description>Feed summary.</description>
            <pubDate>Mon, 02 Mar 2026 08:00:00 GMT</pubDate></item></channel></rss>
            """);
        // The paragraph is repeated and used twice so that the page carries a long article body
        // next to a short nav menu.
        var paragraph = string.Concat(Enumerable.Repeat("The long article text explains the change in detail, step by step. ", 12));
        http.Routes["https://blog.example.com/post"] = _ => RssHttp.Text(
            $"<html><head><title>Post</title></head><body><nav>Menu</nav><article><h1>Post</h1><p>{paragraph}</p><p>{paragraph}</p></article></body></html>", "text/html");
        // A real RSS provider is built over the fake HTTP routes and the shell's own clock and
        // state, so feed and page fetches go through the production fetch path.
        using var shell = new ShellUnderTest(folder.Paths, providers: s => [new RssProvider(new FeedFetcher(http, new RssOptions(), s.Time),
            new FeedCacheStore(s.State), new FeedReadStore(s.State, 2000), s.Time, NullLogger<RssProvider>.Instance)]);
        // The panel is added to settings before Initialize. Its Article display makes opening an
        // entry load the linked page as an article.
        shell.Settings.Current.FeedPanels().Add(new FeedPanelSettings
        {
            Name = "News", Display = FeedDisplay.Article, Feeds = [new() { Name = "Blog", Url = "https://blog.example.com/feed" }],
        });
        shell.Host.Initialize();
        var panel = shell.Host.Panels.Single();
        await Until(() => panel.AllRows.Count == 1);
        var row = panel.AllRows[0];

        panel.OpenCommand.Execute(row);
        var detail = Assert.Single(shell.Host.Documents);
        // The document opens with the article loaded from the linked page, not the short feed
        // description.
        await Until(() => detail.ShowingArticle);
        Assert.Contains("long article text", detail.PlainText);
        detail.ShowWebPageCommand.Execute(null);
        Assert.Equal("https://blog.example.com/post", detail.WebPageUrl);
        detail.ShowFeedTextCommand.Execute(null);
        // Switching to feed text clears both the article flag and the web page URL, and the body
        // falls back to the feed description.
        Assert.Equal((false, null), (detail.ShowingArticle, detail.WebPageUrl));
        Assert.Contains("Feed summary", detail.PlainText);

        // Opening in the browser hands the entry's link to the launcher.
        panel.OpenInBrowserCommand.Execute(row);
        Assert.Equal(["https://blog.example.com/post"], shell.Launchers.Opened);
    }

    [Fact]
    public async Task Rows_toggle_read_mark_all_read_and_delete_asking_first_when_permanent_and_restoring_a_failed_one()
    {
        using var run = new DemoRun();
        // Giving the account a Trash folder as well as INBOX lets rows from both folders appear in
        // the panel.
        run.Settings.MailAccounts()[0].Folders = ["INBOX", "Trash"];
        run.Start();
        var mail = run.Panel(DemoCatalog.MailPanelId);
        ItemRowViewModel Row(string id) => mail.AllRows.Single(r => r.Id == id);

        await mail.ToggleReadCommand.ExecuteAsync(Row("m3"));
        Assert.True(Row("m3").IsRead);
        var feed = run.Panel(DemoCatalog.FeedPanel1Id);
        // Marking all read is checked twice: through the panel's unread count and through a direct
        // query to the provider.
        await feed.MarkAllReadCommand.ExecuteAsync(null);
        Assert.Equal(0, feed.UnreadCount);
        var stored = await run.Provider<DemoFeedProvider>().QueryAsync(DemoCatalog.FeedPanel1, FilterDefinition.All, default);
        Assert.All(stored.Items, i => Assert.True(i.IsRead));

        // m3 is deleted without any question.
        await mail.DeleteCommand.ExecuteAsync(Row("m3"));
        Assert.DoesNotContain(mail.AllRows, r => r.Id == "m3");
        Assert.Empty(run.Shell.Dialogs.Asked);
        // Deleting m9 asks first, and answering no keeps the row.
        run.Shell.Dialogs.ConfirmAnswer = false;
        await mail.DeleteCommand.ExecuteAsync(Row("m9"));
        Assert.Single(run.Shell.Dialogs.Asked);
        Assert.Contains(mail.AllRows, r => r.Id == "m9");

        // Deleted elsewhere meanwhile: the delete fails and the row comes back.
        var m4 = Row("m4");
        // Deleting m4 directly through the provider makes the panel's later delete fail.
        await run.Provider<DemoMailProvider>().DeleteAsync(m4.Item with { SourceId = "Trash" }, default);
        await mail.DeleteCommand.ExecuteAsync(m4);
        Assert.Contains(m4, mail.AllRows);
        // Only the text before the first '{' of the failure message is compared, so the filled-in
        // placeholder does not matter.
        Assert.StartsWith(L.T("Panel_DeleteFailed").Split('{')[0], mail.StatusMessage);
    }

    [Fact]
    public async Task Completing_a_task_removes_its_row_but_a_recurring_one_keeps_it()
    {
        // Task 3 has a recurring due date, and both close calls return 204.
        using var run = new TodoistRun(new()
        {
            ["GET /api/v1/tasks?project_id=p1&limit=200"] = $$"""{"results":[{{TodoistRun.TaskJson("1")}},{{TodoistRun.TaskJson("3", """{"date":"2026-03-02","string":"every day","is_recurring":true}""")}}],"next_cursor":null}""",
            ["POST /api/v1/tasks/1/close"] = "204",
            ["POST /api/v1/tasks/3/close"] = "204",
        });
        run.Host.Initialize();
        var tasks = run.Host.Panels.Single();
        await Until(() => tasks.AllRows.Count == 2);
        var (one, three) = (tasks.AllRows.Single(r => r.Id == "1"), tasks.AllRows.Single(r => r.Id == "3"));

        await tasks.CompleteCommand.ExecuteAsync(one);
        await tasks.CompleteCommand.ExecuteAsync(three);

        // Completing task 1 removes its row, while recurring task 3 stays.
        Assert.Equal([three], tasks.AllRows);
        Assert.Contains(run.Server.Requests, r => r.StartsWith("POST /api/v1/tasks/3/close", StringComparison.Ordinal));
        // No status message is set, so neither completion was reported as a failure.
        Assert.Null(tasks.StatusMessage);
    }

    [Fact]
    public async Task Filter_tabs_are_added_edited_moved_and_deleted_with_counts_and_saved()
    {
        using var run = new DemoRun().Start();
        var mail = run.Panel(DemoCatalog.MailPanelId);
        var dialogs = run.Shell.Dialogs;
        // Reloads the demo settings from disk and lists the first mail account's tab names, which
        // shows what was actually saved.
        List<string> Saved() => [.. ShellUnderTest.LoadSettings(run.Shell.Paths, run.Shell.Modules, demo: true).Current.MailAccounts()[0].FilterTabs.Select(t => t.Name)];

        // The fake tab dialog returns this tab, which filters on senders containing "Jenkins".
        dialogs.TabDialog = tab => new FilterTabSettings { Name = "Jenkins", Filter = new FilterDefinition { SenderContains = "Jenkins" } };
        mail.AddTabCommand.Execute(null);
        var jenkins = mail.Tabs[^1];
        Assert.Same(jenkins, mail.SelectedTab);
        // The new tab is selected and counts two hits, m1 and m7, and the visible items are
        // filtered to them.
        Assert.Equal(2, jenkins.HitCount);
        Assert.Equal(["m1", "m7"], mail.Items.Select(r => r.Id).Order());
        Assert.Equal(3, Saved().Count);

        // Adding UnreadOnly narrows the tab to m1, since m7 is already read.
        dialogs.TabDialog = tab => new FilterTabSettings { Name = "CI", Filter = new FilterDefinition { SenderContains = "Jenkins", UnreadOnly = true } };
        mail.EditTabCommand.Execute(jenkins);
        Assert.Equal(("CI", 1), (jenkins.Name, jenkins.HitCount));
        Assert.Equal(["m1"], mail.Items.Select(r => r.Id));
        // Moving CI one step left puts it at saved index 1.
        mail.MoveTabLeftCommand.Execute(jenkins);
        Assert.Equal("CI", Saved()[1]);
        // Moving the first tab left does nothing, so the All tab stays first.
        mail.MoveTabLeftCommand.Execute(mail.Tabs[0]);
        Assert.Equal(L.T("Filter_All"), mail.Tabs[0].Name);

        run.Simulator.Tick();
        // After a simulated arrival, the All tab counts one new row.
        await Until(() => mail.Tabs[0].NewCount == 1 && !mail.IsLoading);
        mail.DeleteTabCommand.Execute(jenkins);
        // Deleting the selected tab moves the selection to the first tab, and the saved list
        // shrinks back to two.
        Assert.Same(mail.Tabs[0], mail.SelectedTab);
        Assert.Equal(2, Saved().Count);
        Assert.DoesNotContain("CI", Saved());
    }

    [Fact]
    public async Task Bookmarks_show_as_a_searchable_folder_tree_and_ticker_rows_keep_the_source_order()
    {
        using var run = new DemoRun().Start();
        var tree = run.Panel(BookmarkModule.DemoPanelId).BookmarkTree!;

        // MailKit starts hidden inside a collapsed folder. Reveal opens its parent folders and
        // returns a line that is then visible.
        Assert.DoesNotContain(tree.Lines, line => line is BookmarkLinkNode { Row.Title: "MailKit" });
        // Revealing a row under closed folders opens them.
        Assert.Contains(tree.Reveal(run.Panel(BookmarkModule.DemoPanelId).AllRows.Single(r => r.Title == "MailKit")), tree.Lines);
        // Collapse then expand all shows MailKit, and collapsing all again hides it.
        tree.CollapseAllCommand.Execute(null);
        tree.ExpandAllCommand.Execute(null);
        Assert.Contains(tree.Lines, line => line is BookmarkLinkNode { Row.Title: "MailKit" });
        tree.CollapseAllCommand.Execute(null);
        Assert.DoesNotContain(tree.Lines, line => line is BookmarkLinkNode { Row.Title: "MailKit" });
        // A search for "regex" shows only its single match.
        tree.SearchText = "regex";
        Assert.Equal(1, tree.MatchCount);
        Assert.Equal("regex101", Assert.Single(tree.Lines.OfType<BookmarkLinkNode>()).Row.Title);

        var ticker = run.Panel(StockTickerModule.DemoPanelId);
        Assert.True(ticker.IsTickerPanel);
        // The ticker panel keeps the order of the Symbols setting rather than sorting its six
        // rows.
        await Until(() => ticker.Items.Count == 6);
        Assert.Equal(run.Settings.StockTickerPanels()[0].Symbols, ticker.Items.Select(r => r.Id));
    }

    [Fact]
    public async Task Ticket_search_in_the_panel_header_finds_tickets_and_starts_a_timer_on_a_hit()
    {
        using var run = new JiraRun();
        run.Host.Initialize();
        var panel = run.Host.Panels.Single();
        await Until(() => panel.AllRows.Count == 2);
        Assert.True(panel.CanSearchTickets);

        // Ticket search results also wait for 400 ms of fake time after typing.
        panel.ToggleTicketSearchCommand.Execute(null);
        panel.TicketSearchText = "Sum";
        run.Shell.Time.Advance(TimeSpan.FromMilliseconds(400));
        await Until(() => panel.TicketSearchResults.Count == 2);
        // The local hit at index 1 is the panel's own P-1 row object, not a new row.
        Assert.Same(panel.AllRows.Single(r => r.Id == "P-1"), panel.TicketSearchResults[1]);

        // A timer can run on a search hit that is not a panel row, here P-9. It starts at 0:00:00.
        panel.ToggleTimerCommand.Execute(panel.TicketSearchResults[0]);
        Assert.Equal("P-9", run.Host.TimeTracker.Running!.ItemId);
        Assert.Equal(("P-9", "0:00:00"), (panel.RunningTimerKey, panel.RunningTimerElapsed));
        Assert.True(panel.TicketSearchResults[0].IsTimerRunning);
    }

    [Fact]
    public async Task One_timer_runs_the_worklog_books_chosen_rows_keeps_a_failed_one_and_statistics_sum_per_ticket_and_day()
    {
        using var run = new JiraRun();
        // Only the P-1 worklog route answers, with 201. The P-2 booking therefore fails.
        run.Kit.Server.On("POST /jira/rest/api/2/issue/P-1/worklog", _ => JiraFakeServer.Json("""{"id":"1"}""", System.Net.HttpStatusCode.Created));
        run.Host.Initialize();
        var panel = run.Host.Panels.Single();
        await Until(() => panel.AllRows.Count == 2);
        var (p1, p2) = (panel.AllRows.Single(r => r.Id == "P-1"), panel.AllRows.Single(r => r.Id == "P-2"));

        // Starting P-2's timer stops P-1's, so only one timer runs: P-1 gets 30m, P-2 gets 15m,
        // and 45m stay unbooked.
        panel.ToggleTimerCommand.Execute(p1);
        run.Shell.Time.Advance(TimeSpan.FromMinutes(30));
        panel.ToggleTimerCommand.Execute(p2);
        Assert.Equal(("P-2", "30m", false), (run.Host.TimeTracker.Running!.ItemId, p1.TimerText, p1.IsTimerRunning));
        run.Shell.Time.Advance(TimeSpan.FromMinutes(15));
        panel.StopTimerCommand.Execute(null);
        Assert.Equal(("15m", "45m"), (p2.TimerText, panel.UnbookedText));

        run.Host.ShowTimeStats();
        var stats = run.Shell.Dialogs.Stats!;
        // The statistics sum each ticket (0:30 and 0:15) into 0:45, all on a single day.
        Assert.Equal([("P-1 Sum P-1", "0:30"), ("P-2 Sum P-2", "0:15")], stats.Tickets.Select(t => (t.Label, t.TotalText)));
        Assert.Equal(("0:45", 1), (stats.TotalText, stats.Days.Count));

        run.Host.BookTime();
        var worklog = run.Shell.Dialogs.Worklog!;
        Assert.Equal(2, worklog.Rows.Count);
        // Booking removes the booked P-1 row and keeps only the failed P-2 row, whose status is
        // marked with ⚠.
        await worklog.BookCommand.ExecuteAsync(null);
        var failed = Assert.Single(worklog.Rows);
        Assert.Equal("P-2", failed.ItemId);
        Assert.StartsWith("⚠", failed.Status);
        // The start time parses "930" as 09:30 and "9" as 09:00.
        failed.StartText = "930";
        Assert.Equal((true, "09:30"), (failed.IsStartValid, failed.Started.ToString("HH:mm", CultureInfo.InvariantCulture)));
        failed.StartText = "9";
        Assert.Equal("09:00", failed.Started.ToString("HH:mm", CultureInfo.InvariantCulture));
        // P-2 stays among the tracker's stopped entries because it was not booked.
        Assert.Equal("P-2", Assert.Single(run.Host.TimeTracker.Stopped).ItemId);
        Assert.Contains(run.Kit.Server.Requests, r => r.Route == "POST /jira/rest/api/2/issue/P-1/worklog");
    }

    [Fact]
    public void Today_lists_the_schedule_what_is_due_or_overdue_and_what_arrived_today()
    {
        using var run = new DemoRun().Start();
        var today = run.Host.Today;

        // Schedule entries are matched by their last id character, and entry 1 is the current one.
        Assert.Equal(["1", "2", "3"], today.Schedule.Select(e => e.Row.Id[^1..]).Order());
        Assert.True(today.Schedule.Single(e => e.Row.Id.EndsWith('1')).IsCurrent);
        var due = today.Due.Select(e => e.Row.Id).ToList();
        Assert.Contains("t1", due);
        Assert.Contains("OPS-377", due);
        Assert.True(today.Due.Single(e => e.Row.Id == "OPS-377").IsOverdue);
        Assert.False(today.Due.Single(e => e.Row.Id == "t1").IsOverdue);
        Assert.Contains(today.Arrived, e => e.Row.Id == "m1");
        // m4 and m7 are excluded from the arrived list, while m1 is included.
        Assert.DoesNotContain(today.Arrived, e => e.Row.Id is "m4" or "m7");

        // Opening an arrived entry opens it as a document.
        today.Open(today.Arrived.First(e => e.Row.Id == "m1"));
        Assert.Equal("m1", Assert.Single(run.Host.Documents).Item.Id);
    }
}
