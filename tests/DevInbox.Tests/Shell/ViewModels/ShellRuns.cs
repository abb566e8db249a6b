using DevInbox.Core.Abstractions;
using DevInbox.Providers.Bookmarks;
using DevInbox.Providers.Demo;
using DevInbox.Providers.YahooStockTicker;
using DevInbox.Providers.Todoist;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using DevInbox.Tests.Jira;
using DevInbox.Tests.Todoist;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace DevInbox.Tests.Shell.ViewModels;

/// <summary>
/// The shell as started with <c>--demo</c>: the demo settings, the demo providers (plus the bookmark and the
/// simulated stock ticker providers the demo panels name) and the simulator, over fake dialogs and launchers.
/// </summary>
internal sealed class DemoRun : IDisposable
{
    private readonly ShellFolder _folder = new();

    public DemoRun()
    {
        Shell = new ShellUnderTest(_folder.Paths, demo: true, shell =>
        {
            Store = new DemoDataStore(shell.Time);
            return
            [
                new DemoMailProvider(Store), new DemoFeedProvider(Store), new DemoTodoistProvider(Store),
                new DemoCalendarProvider(shell.Time), new DemoJiraProvider(shell.Time), new BookmarkProvider(),
                new YahooStockTickerProvider(new SimulatedQuoteClient(shell.Time)),
            ];
        });
        Simulator = new DemoSimulator(Store, Shell.Time, Provider<DemoMailProvider>(), Provider<DemoFeedProvider>(),
            Provider<DemoTodoistProvider>());
    }

    public ShellUnderTest Shell { get; }
    public DemoDataStore Store { get; private set; } = null!;
    public DemoSimulator Simulator { get; }
    public MainViewModel Host => Shell.Host;
    public UserSettings Settings => Shell.Settings.Current;

    public T Provider<T>() => Shell.Providers.OfType<T>().Single();
    public PanelViewModel Panel(string id) => Host.Panels.Single(p => p.Id == id);

    public DemoRun Start()
    {
        Host.Initialize();
        return this;
    }

    public void Dispose()
    {
        Shell.Dispose();
        _folder.Dispose();
    }

    /// <summary>Waits briefly, on the real clock, for the panels' background continuations to catch up.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++)
        {
            await Task.Delay(10);
        }

        Assert.True(condition());
    }
}

/// <summary>
/// The shell outside the demo with one Todoist account (panel "tasks" over project p1) whose provider is built
/// by the account registry over a fake Todoist server, and the bookmark provider.
/// </summary>
internal sealed class TodoistRun : IDisposable
{
    private readonly ShellFolder _folder = new();

    public TodoistRun(Dictionary<string, string> routes)
    {
        Server = new TodoistFakeHandler(routes);
        Shell = new ShellUnderTest(_folder.Paths, providers: _ => [new BookmarkProvider()], services: shell => new ServiceCollection()
            .AddLogging()
            .AddSingleton<ICredentialStore>(shell.Credentials)
            .AddSingleton<Func<string, TodoistApiClient>>(token => new TodoistApiClient(new HttpClient(Server), token, NullLogger<TodoistApiClient>.Instance))
            .AddSingleton(new TodoistReadStore(shell.State, NullLogger<TodoistReadStore>.Instance))
            .BuildServiceProvider());
        Shell.Settings.Current.TodoistConnections().Add(new TodoistSettings
        {
            Id = "acc", Enabled = true, CredentialManagerKey = "todoist:acc",
            Panels = [new TodoistPanelSettings { Id = "tasks", Name = "Tasks", ProjectIds = ["p1"] }],
        });
        Shell.Credentials.SetPassword("todoist:acc", "user", "tok");
    }

    public TodoistFakeHandler Server { get; }
    public ShellUnderTest Shell { get; }
    public MainViewModel Host => Shell.Host;

    public static string TaskJson(string id, string due = "null") =>
        $$"""{"id":"{{id}}","project_id":"p1","content":"Task {{id}}","priority":1,"updated_at":"2026-03-02T08:0{{id}}:00Z","due":{{due}},"url":"https://app.todoist.com/app/task/{{id}}"}""";

    public void Dispose()
    {
        Shell.Dispose();
        _folder.Dispose();
    }
}

/// <summary>
/// The shell outside the demo with one Jira connection and panel "mine", served by the real Jira provider over a
/// fake Jira server: the panel's JQL finds P-1 and P-2, a text search P-9 and P-1.
/// </summary>
internal sealed class JiraRun : IDisposable
{
    private readonly ShellFolder _folder = new();

    public JiraRun()
    {
        Kit.Server.On("POST /jira/rest/api/2/search", body => JiraFakeServer.Json(body.Contains("text ~", StringComparison.Ordinal)
            ? Issues(("P-9", "08:30"), ("P-1", "08:00"))
            : Issues(("P-1", "08:00"), ("P-2", "08:10"))));
        Shell = new ShellUnderTest(_folder.Paths, providers: _ => [Kit.Provider]);
        Shell.Settings.Current.JiraConnections().Add(new JiraSettings
        {
            Id = "j", BaseUrl = "https://jira.example.test/jira/",
            Panels = [new JiraPanelSettings { Id = "mine", Name = "Mine", Jql = "assignee = currentUser()", RefreshMinutes = 600 }],
        });
    }

    public JiraTestKit Kit { get; } = new();
    public ShellUnderTest Shell { get; }
    public MainViewModel Host => Shell.Host;

    private static string Issues(params (string Key, string Time)[] issues) =>
        $$"""{"total":{{issues.Length}},"issues":[{{string.Join(",", issues.Select(i => JiraTestKit.Issue(i.Key, $"2026-03-02T{i.Time}:00.000+0000")))}}]}""";

    public void Dispose()
    {
        Shell.Dispose();
        _folder.Dispose();
    }
}
