using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Persistence;
using DevInbox.Providers.Calendar;
using DevInbox.Providers.GitHub;
using DevInbox.Providers.GlitchTip;
using DevInbox.Providers.Rss;
using DevInbox.Providers.Todoist;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using DevInbox.Tests.Rss;
using DevInbox.Tests.Todoist;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using static DevInbox.Tests.Shell.ViewModels.DemoRun;

namespace DevInbox.Tests.Shell.ViewModels;

/// <summary>
/// The settings dialog through the main view model, and each provider dialog's Apply: its rule that refuses bad
/// input, then the good input stored. Connectors and testers come from the modules' own registrations.
/// </summary>
public sealed class DialogViewModelTests : IDisposable
{
    private readonly FakeCredentials _credentials = new();
    /// <summary>
    /// Built anew for every test, since xUnit creates a fresh instance of the test class for each
    /// one.
    /// </summary>
    private readonly ServiceProvider _services;

    public DialogViewModelTests()
    {
        var services = new ServiceCollection().AddLogging()
            .AddSingleton<TimeProvider>(new FakeTimeProvider())
            .AddSingleton<IStateStore>(new InMemoryStateStore())
            .AddSingleton<ICredentialStore>(_credentials);
        foreach (var register in ModuleCatalog.Public)
        {
            register(services, new ModuleContext(new ConfigurationBuilder().Build(), IsDemo: false));
        }

        // IAccountProviders resolves to the same AccountProviders singleton rather than a second
        // instance.
        _services = services.AddSingleton<AccountProviders>()
            .AddSingleton<IAccountProviders>(sp => sp.GetRequiredService<AccountProviders>())
            .BuildServiceProvider();
    }

    /// <summary>
    /// Disposed asynchronously, because synchronous disposal of a ServiceProvider throws if a
    /// resolved service implements only IAsyncDisposable.
    /// </summary>
    public void Dispose() => _services.DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// Throws when T was not registered.
    /// </summary>
    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    [Fact]
    public void Settings_dialog_refuses_a_bad_highlight_time_and_stores_theme_highlight_animation_start_and_language()
    {
        using var folder = new ShellFolder();
        using var shell = new ShellUnderTest(folder.Paths);
        var changed = new List<string?>();
        shell.Host.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // The fake settings dialog drives a real SettingsDialogViewModel over the settings the
        // host passes, first with a refused value and then with valid ones.
        shell.Dialogs.SettingsDialog = settings =>
        {
            var dialog = new SettingsDialogViewModel(settings) { ClearAfterSeconds = "0" };
            // A highlight time of 0 seconds is refused with this message.
            Assert.Equal(L.T("Settings_HighlightInvalid"), dialog.Apply());
            dialog.ClearAfterSeconds = "7";
            dialog.IsDarkTheme = true;
            dialog.Animate = false;
            dialog.StartMinimized = true;
            dialog.Language = "de";
            // Answers true only when Apply reports no error, as the real dialog's OK would.
            return dialog.Apply() is null;
        };

        shell.Host.OpenSettingsCommand.Execute(null);

        // Theme and highlight take effect on the host at once, and the host raised PropertyChanged
        // for Theme.
        Assert.Equal(("Dark", 7, false), (shell.Host.Theme, shell.Host.Highlight.ClearAfterVisibleSeconds, shell.Host.Highlight.Animate));
        Assert.Contains(nameof(MainViewModel.Theme), changed);
        var saved = ShellUnderTest.LoadSettings(folder.Paths, shell.Modules).Current;
        // Reloaded from disk: the changes were saved, including StartMinimized and Language.
        Assert.Equal(("Dark", 7, true, "de"), (saved.Theme, saved.Highlight.ClearAfterVisibleSeconds, saved.StartMinimized, saved.Language));
        // ReadLanguage reads the language straight from the settings file path.
        Assert.Equal("de", SettingsService.ReadLanguage(folder.Paths.UserSettingsFile));
    }

    [Fact]
    public void Filter_tab_dialog_refuses_a_bad_day_count_and_returns_the_filter()
    {
        var tab = new FilterTabSettings { Name = "Tab" };
        // A day count of 0 is refused.
        var dialog = new FilterTabDialogViewModel(FilterSchema.Mail, [new SourceRef("INBOX", "Inbox", "INBOX")], tab) { LastDays = "0" };
        Assert.Equal(L.T("Filter_LastDaysInvalid"), dialog.Apply());

        dialog.LastDays = "3";
        dialog.SenderContains = "ci@";
        Assert.Null(dialog.Apply());
        // Result carries the filter built from the dialog's fields.
        Assert.Equal((3, "ci@"), (dialog.Result!.Filter.LastDays, dialog.Result.Filter.SenderContains));
    }

    [Fact]
    public void Filter_tab_dialog_drops_saved_dates_its_schema_hides()
    {
        var tab = new FilterTabSettings { Name = "Team", Filter = new FilterDefinition { From = DateTimeOffset.Now.AddDays(-3), To = DateTimeOffset.Now } };
        // The calendar schema hides dates, so saved From and To values are cleared on Apply.
        var dialog = new FilterTabDialogViewModel(FilterSchema.Calendar, [], tab);
        Assert.Null(dialog.Apply());
        Assert.Equal((null, null), (dialog.Result!.Filter.From, dialog.Result.Filter.To));
    }

    [Fact]
    public async Task Feed_dialog_adds_a_discovered_feed_refuses_a_too_short_refresh_and_stores_the_feeds()
    {
        var http = new RssHttp();
        // The fake HTTP routes only this URL, to a minimal RSS document whose channel title
        // becomes the feed name.
        http.Routes["https://blog.example.com/feed"] = _ => RssHttp.Text("""<rss version="2.0"><channel><title>Blog</title></channel></rss>""");
        var time = new FakeTimeProvider();
        var store = new InMemoryStateStore();
        var rss = new RssProvider(new FeedFetcher(http, new RssOptions(), time), new FeedCacheStore(store), new FeedReadStore(store, 2000), time, NullLogger<RssProvider>.Instance);
        var panel = new FeedPanelSettings();
        // NewUrl has no scheme, and the add command resolves it to the https address routed above.
        var dialog = new FeedPanelDialogViewModel(panel, rss, minRefreshMinutes: 5, isNew: true) { NewUrl = "blog.example.com/feed" };

        await dialog.AddFeedCommand.ExecuteAsync(null);
        dialog.Name = "News";
        dialog.RefreshMinutes = "4";
        // With minRefreshMinutes 5, a value of 4 is refused, and the message carries the minimum.
        Assert.Equal(L.F("FeedPanel_RefreshInvalid", 5), dialog.Apply());
        dialog.RefreshMinutes = "5";
        Assert.Null(dialog.Apply());
        Assert.Equal(("News", 5), (panel.Name, panel.RefreshMinutes));
        Assert.Equal(("Blog", "https://blog.example.com/feed"), (panel.Feeds.Single().Name, panel.Feeds[0].Url));
    }

    [Fact]
    public async Task Calendar_dialog_refuses_a_calendar_without_link_and_keeps_the_links_in_the_credential_store()
    {
        var panel = new CalendarPanelSettings { Name = "Team", Calendars = [new CalendarSettings { Id = "old", Name = "Old" }] };
        // An existing calendar with no link fails validation.
        var dialog = new CalendarPanelDialogViewModel(panel, null, _credentials, isNew: false);
        Assert.Equal(L.T("CalendarPanel_UrlMissing"), dialog.Apply());

        dialog.RemoveCalendarCommand.Execute(dialog.Calendars[0]);
        dialog.NewUrl = "https://cal.example.com/team.ics";
        await dialog.AddCalendarCommand.ExecuteAsync(null);
        Assert.Null(dialog.Apply());
        var calendar = panel.Calendars.Single();
        Assert.Equal("https://cal.example.com/team.ics", _credentials.GetPassword(CalendarOptions.CredentialKeyFor(calendar.Id)));
        // Removing the old calendar deleted its stored link from the credential store on Apply.
        Assert.Contains(CalendarOptions.CredentialKeyFor("old"), _credentials.Deleted);
    }

    [Fact]
    public async Task Folder_dialog_needs_a_folder_and_stores_the_picked_one()
    {
        using var folder = new ShellFolder();
        var panel = new FolderPanelSettings { Name = "Drops" };
        // FakeDialogs returns this folder from PickFolder in place of a folder browser.
        var dialog = new FolderPanelDialogViewModel(panel, new FakeDialogs { Folder = folder.Path }, isNew: true);
        Assert.Equal(L.T("FolderPanel_FolderRequired"), dialog.Apply());

        await dialog.BrowseFolderCommand.ExecuteAsync(null);
        Assert.Null(dialog.Apply());
        Assert.Equal(folder.Path, panel.Folders.Single().Path);
    }

    [Fact]
    public void Bookmark_dialog_refuses_an_invalid_link_and_stores_the_tree_normalized()
    {
        // A folder holding one link whose address "::" is refused.
        var panel = new BookmarkPanelSettings { Name = "Links", Items = [BookmarkNode.Folder("Docs", BookmarkNode.Link("Bad", "::"))] };
        var dialog = new BookmarkPanelDialogViewModel(panel, new FakeDialogs(), isNew: false);
        Assert.Equal(L.F("BookmarkPanel_InvalidUrl", "Bad"), dialog.Apply());

        // Selected points at the refused link, so the test corrects it there.
        dialog.Selected!.Url = "example.com/docs";
        Assert.Null(dialog.Apply());
        Assert.Equal("https://example.com/docs", panel.Items.Single().Children!.Single().Url);
    }

    [Fact]
    public void GitHub_dialogs_refuse_a_bad_host_and_a_bad_repository_and_store_token_host_and_repositories()
    {
        var connection = new GitHubSettings();
        // Uses the registered connector; "not a host" is refused.
        var dialog = new GitHubConnectionDialogViewModel(connection, Get<IGitHubConnector>(), _credentials) { Host = "not a host" };
        Assert.Equal(L.T("GitHub_HostInvalid"), dialog.Apply());
        dialog.Host = "https://GHE.example.com/";
        // The token is stored trimmed, under a key built from the host the connection ends up
        // with.
        dialog.Token = " ghp_1 ";
        Assert.Null(dialog.Apply());
        Assert.Equal("ghp_1", _credentials.GetPassword(GitHubOptions.CredentialKeyFor(connection.Host)));

        var panel = new GitHubPanelSettings();
        var panelDialog = new GitHubPanelDialogViewModel(panel, Get<IGitHubConnector>(), connection.Id, isNew: true)
            { Name = "Runs", Type = GitHubPanelType.FailedRuns, Repositories = "bare" };
        Assert.Equal(L.T("GitHubPanel_RepositoryInvalid"), panelDialog.Apply());
        // One repository per line.
        panelDialog.Repositories = "acme/api\nacme/web";
        Assert.Null(panelDialog.Apply());
        Assert.Equal(["acme/api", "acme/web"], panel.Repositories);
    }

    [Fact]
    public async Task GitHub_dialog_forgets_the_gh_token_and_the_login_of_a_host_edited_away()
    {
        var connector = new FakeGitHubConnector();
        var connection = new GitHubSettings { Login = "old" };
        var dialog = new GitHubConnectionDialogViewModel(connection, connector, _credentials);
        // On the default host the CLI command obtains a token from the fake, which hands one out
        // only for github.com.
        await dialog.UseGitHubCliCommand.ExecuteAsync(null);
        dialog.Host = "ghe.example.com";
        await dialog.TestCommand.ExecuteAsync(null);
        // After the host change the test ran with no token, so the github.com token was not
        // carried over.
        Assert.Equal(("ghe.example.com", null), connector.Tested[^1]);
        // Applying with no token is refused, and nothing is stored under the new host's key.
        Assert.Equal(L.T("Jira_TokenRequired"), dialog.Apply());
        Assert.Null(_credentials.GetPassword(GitHubOptions.CredentialKeyFor("ghe.example.com")));

        // A fresh dialog on the same connection, now with a token for the new host.
        var edited = new GitHubConnectionDialogViewModel(connection, connector, _credentials) { Host = "ghe.example.com", Token = "ghp_2" };
        Assert.Null(edited.Apply());
        // The new host is saved and the old login cleared.
        Assert.Equal(("ghe.example.com", null), (connection.Host, connection.Login));
    }

    [Fact]
    public void GlitchTip_dialogs_refuse_a_bad_address_and_a_bad_item_cap_and_store_token_and_panel()
    {
        var connection = new GlitchTipSettings();
        var dialog = new GlitchTipConnectionDialogViewModel(connection, Get<IGlitchTipConnector>(), _credentials)
            { BaseUrl = "http://errors.example.com", Organization = "acme", Token = "t1" };
        // A plain http address is refused.
        Assert.Equal(L.T("GlitchTip_UrlInvalid"), dialog.Apply());
        dialog.BaseUrl = "https://errors.example.com/";
        Assert.Null(dialog.Apply());
        // The trailing slash is dropped from the stored address.
        Assert.Equal(("https://errors.example.com", "acme"), (connection.BaseUrl, connection.Organization));
        // The token lands under the connection's own credential key.
        Assert.Equal("t1", _credentials.GetPassword(connection.CredentialKey));

        var panel = new GlitchTipPanelSettings();
        var panelDialog = new GlitchTipPanelDialogViewModel(panel, Get<IGlitchTipConnector>(), connection.Id, isNew: true)
            { Name = "Errors", MaxItems = "5" };
        // A cap of 5 is refused with the Jira panel's message, which this dialog shares.
        Assert.Equal(L.T("JiraPanel_MaxItemsInvalid"), panelDialog.Apply());
        panelDialog.MaxItems = "50";
        Assert.Null(panelDialog.Apply());
        Assert.Equal(("Errors", 50), (panel.Name, panel.MaxItems));
    }

    [Fact]
    public void Jira_dialogs_refuse_account_sign_in_on_cloud_and_an_empty_query_and_store_token_and_JQL()
    {
        var connector = Get<IJiraConnector>();
        var connection = new JiraSettings();
        var dialog = new JiraConnectionDialogViewModel(connection, connector, _credentials) { BaseUrl = "https://acme.atlassian.net" };
        dialog.Auth = JiraAuth.Basic;
        dialog.Username = "ann";
        // An atlassian.net address with Basic sign-in and a plain user name is refused as needing
        // an API token.
        Assert.Equal(L.T("Jira_CloudNeedsApiToken"), dialog.Apply());
        dialog.Auth = JiraAuth.ApiToken;
        dialog.Username = "ann@acme.test";
        dialog.Secret = "s3cret";
        Assert.Null(dialog.Apply());
        Assert.Equal((JiraAuth.ApiToken, "ann@acme.test"), (connection.Auth, connection.Username));
        // The secret is keyed by the connector's credential key for the base URL.
        Assert.Equal("s3cret", _credentials.GetPassword(connector.CredentialKey(connection.BaseUrl)));

        var panel = new JiraPanelSettings();
        var panelDialog = new JiraPanelDialogViewModel(panel, connector, connection.Id, isNew: true) { Name = "Mine", UseJql = true };
        // UseJql with no query is refused.
        Assert.Equal(L.T("JiraPanel_JqlRequired"), panelDialog.Apply());
        panelDialog.Jql = " assignee = currentUser() ";
        Assert.Null(panelDialog.Apply());
        // The JQL is stored trimmed, and FilterId stays null because the panel uses a query.
        Assert.Equal(("assignee = currentUser()", null), (panel.Jql, panel.FilterId));
    }

    [Fact]
    public void Mail_account_dialog_needs_a_password_and_stores_it_with_the_account()
    {
        var tester = Get<IMailAccountTester>();
        var mail = new MailSettings { Enabled = true };
        var dialog = new MailAccountDialogViewModel(mail, tester, _credentials)
            { ImapHost = "imap.example.com", Username = "me@example.com", Folders = "INBOX, Archive" };
        Assert.Equal(L.T("Mail_PasswordRequired"), dialog.Apply());

        dialog.Password = "pw";
        Assert.Null(dialog.Apply());
        Assert.Equal("imap.example.com", mail.ImapHost);
        Assert.Equal(["INBOX", "Archive"], mail.Folders);
        // The password is keyed by the tester's credential key for the user name.
        Assert.Equal("pw", _credentials.GetPassword(tester.CredentialKey("me@example.com")));
    }

    [Fact]
    public void Mail_account_dialog_keeps_a_disabled_account_disabled()
    {
        var mail = new MailSettings { ImapHost = "imap.example.com", Username = "me@example.com", Folders = ["INBOX"] };
        var dialog = new MailAccountDialogViewModel(mail, Get<IMailAccountTester>(), _credentials);
        // An account built without Enabled opens disabled, and Apply does not switch it on.
        Assert.False(dialog.Enabled);
        Assert.Null(dialog.Apply());
        Assert.False(mail.Enabled);
    }

    [Fact]
    public void Outlook_dialog_needs_a_checked_folder_and_stores_the_mailbox()
    {
        var mailbox = new OutlookSettings { Mailbox = "me@example.com", PollingSeconds = 60, Folders = ["Inbox"], FilterTabs = [] };
        // No second argument is given, and the display name carries surrounding spaces.
        var dialog = new OutlookMailboxDialogViewModel(mailbox, null, isNew: false) { DisplayName = " Work " };
        dialog.Folders[0].IsChecked = false;
        // With the only folder unchecked, Apply refuses.
        Assert.Equal(L.T("Outlook_FolderRequired"), dialog.Apply());

        dialog.Folders[0].IsChecked = true;
        dialog.PollingSeconds = "30";
        Assert.Null(dialog.Apply());
        // The name is stored trimmed, the polling interval as entered, and the folder as INBOX.
        Assert.Equal(("Work", 30, "INBOX"), (mailbox.Name, mailbox.PollingSeconds, mailbox.Folders.Single()));
    }

    [Fact]
    public void Stock_ticker_dialog_refuses_invalid_symbols_and_stores_the_list()
    {
        var panel = new StockTickerPanelSettings { Name = "Markets" };
        // Symbols are upper-cased before checking, so the error names BAD!.
        var dialog = new StockTickerPanelDialogViewModel(panel, null, isNew: true) { SymbolsText = "msft, bad!" };
        Assert.Equal(L.F("StockTicker_InvalidSymbols", "BAD!"), dialog.Apply());

        // Semicolons separate symbols too, and a symbol starting with ^ is accepted.
        dialog.SymbolsText = "msft; ^GDAXI";
        Assert.Null(dialog.Apply());
        Assert.Equal(["MSFT", "^GDAXI"], panel.Symbols);
    }

    [Fact]
    public async Task Todoist_token_dialog_needs_a_token_fails_a_rejected_one_and_stores_it_enabling_the_account()
    {
        var account = TodoistSettings.CreateNew();
        // The fake server answers the project list with 401.
        var server = new TodoistFakeHandler(new() { ["GET /api/v1/projects"] = "401" });
        var dialog = new TodoistSettingsDialogViewModel(account, token => new TodoistApiClient(new HttpClient(server), token, NullLogger<TodoistApiClient>.Instance), _credentials);
        Assert.Equal(L.T("Todoist_TokenEmpty"), dialog.Apply());

        dialog.Token = "tok";
        await dialog.TestCommand.ExecuteAsync(null);
        // The failed test shows its message, yet Apply still accepts and stores the token.
        Assert.Equal("❌ Invalid API token", dialog.TestResult);
        Assert.Null(dialog.Apply());
        Assert.True(account.Enabled);
        Assert.Equal("tok", _credentials.GetPassword(account.CredentialManagerKey));
    }

    [Fact]
    public async Task Todoist_panel_dialog_is_headed_new_for_a_new_panel_can_test_once_its_lists_load_and_stores_the_choice()
    {
        var server = new TodoistFakeHandler(new()
        {
            ["GET /api/v1/projects"] = """{"results":[{"id":"p1","name":"Work"},{"id":"p2","name":"Home"}],"next_cursor":null}""",
            ["POST /api/v1/sync"] = """{"user":{"lang":"en"},"filters":[{"id":7,"name":"Urgent","query":"p1"}]}""",
            ["GET /api/v1/tasks?project_id=p2&limit=200"] = $$"""{"results":[{{TodoistRun.TaskJson("4")}}],"next_cursor":null}""",
        });
        var account = TodoistSettings.CreateNew();
        // The account's token is stored first, so the dialog can load its lists while it is
        // constructed.
        _credentials.SetPassword(account.CredentialManagerKey, "user", "tok");
        var panel = new TodoistPanelSettings { Name = "Tasks" };
        // Requests wait at the gate, so the loading started by the constructor is still pending
        // for the assertions below.
        var gate = new GatedHandler(server);
        var dialog = new TodoistConfigDialogViewModel(panel, token => new TodoistApiClient(new HttpClient(gate), token, NullLogger<TodoistApiClient>.Instance),
            _credentials, account, isNew: true);
        Assert.Equal(L.T("TodoistPanel_NewPanel"), dialog.Heading);
        // Test stays disabled until the lists load.
        Assert.False(dialog.TestCommand.CanExecute(null));
        var testable = 0;
        // Counts CanExecuteChanged events after which Test is enabled.
        dialog.TestCommand.CanExecuteChanged += (_, _) => testable += dialog.TestCommand.CanExecute(null) ? 1 : 0;

        // Opening the gate lets the pending list requests complete.
        gate.Open.SetResult();
        await Until(() => testable > 0);
        // The sync route supplies the one filter.
        Assert.Equal(1, dialog.Filters.Count);
        // Nothing is selected yet, so Apply refuses.
        Assert.Equal(L.T("TodoistPanel_SelectProjectsOrFilters"), dialog.Apply());
        dialog.Projects.Single(p => p.Id == "p2").IsSelected = true;
        await dialog.TestCommand.ExecuteAsync(null);
        // The task route for p2 returns one task, reported in the test message.
        Assert.Contains(": 1 tasks", dialog.TestMessage);
        Assert.Null(dialog.Apply());
        Assert.Equal(["p2"], panel.ProjectIds);
    }

    [Fact]
    public async Task Todoist_panel_dialog_drops_the_filters_of_the_old_account_when_a_new_token_has_none()
    {
        // stored answers for the stored token and lists one filter; other answers for any other
        // token and lists no filters.
        var stored = new TodoistFakeHandler(new()
        {
            ["GET /api/v1/projects"] = """{"results":[{"id":"p1","name":"Work"}],"next_cursor":null}""",
            ["POST /api/v1/sync"] = """{"user":{"lang":"en"},"filters":[{"id":7,"name":"Urgent","query":"p1"}]}""",
        });
        var other = new TodoistFakeHandler(new()
        {
            ["GET /api/v1/projects"] = """{"results":[{"id":"p9","name":"Home"}],"next_cursor":null}""",
            ["POST /api/v1/sync"] = """{"user":{"lang":"en"},"filters":[]}""",
        });
        var account = TodoistSettings.CreateNew();
        _credentials.SetPassword(account.CredentialManagerKey, "user", "tok");
        var panel = new TodoistPanelSettings { Name = "Tasks", FilterIds = ["7"] };
        // The factory picks the fake server by token.
        var dialog = new TodoistConfigDialogViewModel(panel, token => new TodoistApiClient(new HttpClient(token == "tok" ? stored : other), token, NullLogger<TodoistApiClient>.Instance),
            _credentials, account, isNew: false);
        // Waits for the loading with the stored token to fill Filters.
        await Until(() => dialog.Filters.Count > 0);

        dialog.Token = "new";
        // Testing the connection with the new token reloads the lists, and filter 7 of the old
        // account disappears.
        await dialog.TestConnectionCommand.ExecuteAsync(null);
        Assert.Empty(dialog.Filters);
        // With the saved filter gone and no project chosen, Apply refuses.
        Assert.Equal(L.T("TodoistPanel_SelectProjectsOrFilters"), dialog.Apply());
    }
}

/// <summary>Hands out a gh token for github.com only, and signs in "ann" with any token but none.</summary>
internal sealed class FakeGitHubConnector : IGitHubConnector
{
    /// <summary>
    /// Every TestAsync call in order; connector.Tested[^1] reads the latest.
    /// </summary>
    public List<(string Host, string? Token)> Tested { get; } = [];

    public Task<GitHubConnectionInfo> TestAsync(string host, string? token, CancellationToken ct)
    {
        Tested.Add((host, token));
        // A null token fails with an exception, like a rejected sign-in; any other token signs in
        // with the same fixed login.
        return token is null ? Task.FromException<GitHubConnectionInfo>(new InvalidOperationException("401")) : Task.FromResult(new GitHubConnectionInfo("ann", null));
    }

    public Task<int> CountAsync(string connectionId, string address, CancellationToken ct = default) => Task.FromResult(0);

    public Task<string?> TokenFromGitHubCliAsync(string? host, CancellationToken ct) => Task.FromResult(host == "github.com" ? "gho_cli" : null);
}

/// <summary>Holds every request until the test opens the gate, so work started in a constructor finishes later.</summary>
internal sealed class GatedHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps SetResult from running the waiting requests inline on
    /// the test's thread.
    /// </summary>
    public TaskCompletionSource Open { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Every request waits on the same gate; once it is open, later requests pass straight
        // through.
        await Open.Task;
        return await base.SendAsync(request, ct);
    }
}
