using System.Net;
using System.Text;
using System.Text.Json;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Persistence;
using DevInbox.Providers.Todoist;
using DevInbox.Providers.Todoist.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace DevInbox.Tests.Todoist;

/// <summary>Answers "METHOD /path?query" from a table (a bare status like "401" answers with that status; unknown → 404) and records each request.</summary>
internal sealed class TodoistFakeHandler(Dictionary<string, string> routes) : HttpMessageHandler
{
    /// <summary>
    /// Each entry is the route key followed by the Authorization header, so tests can check the
    /// bearer token with EndsWith.
    /// </summary>
    public List<string> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // PathAndQuery keeps the query exactly as sent, so route keys must match parameter order
        // and encoding.
        var key = $"{request.Method} {request.RequestUri!.PathAndQuery}";
        Requests.Add($"{key} {request.Headers.Authorization}");
        if (!routes.TryGetValue(key, out var body))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        // JSON bodies start with a brace and never parse as integers, so only bare status strings
        // such as "204" take the first branch.
        return Task.FromResult(int.TryParse(body, out var status)
            ? new HttpResponseMessage((HttpStatusCode)status)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }
}

internal sealed class TodoistCredentials : ICredentialStore
{
    /// <summary>
    /// Only the key passed to Configure in Create gives a token; an unconfigured provider finds
    /// nothing here.
    /// </summary>
    public string? GetPassword(string key) => key == "todoist:acc" ? "tok" : null;
    public void SetPassword(string key, string userName, string password) { }
    public void Delete(string key) { }
}

public class TodoistProviderTests
{
    /// <summary>
    /// Every task shares one day, so the updated argument alone sets the order by update time. A
    /// due of the JSON literal null means no due date.
    /// </summary>
    private static string Task(string id, string project, int priority, string updated, string due = "null") =>
        $$"""{"id":"{{id}}","project_id":"{{project}}","content":"Task {{id}}","description":"Notes {{id}}","priority":{{priority}},"updated_at":"2026-12-10T{{updated}}:00Z","due":{{due}},"labels":["work"],"url":"https://app.todoist.com/app/task/{{id}}"}""";

    /// <summary>
    /// A null next_cursor ends paging; a string makes the client request the same path again with
    /// that cursor.
    /// </summary>
    private static string Page(string? cursor, params string[] items) =>
        $$"""{"results":[{{string.Join(",", items)}}],"next_cursor":{{(cursor is null ? "null" : $"\"{cursor}\"")}}}""";

    /// <summary>
    /// Task 1 is returned by both the p1 project pages and the filter query, which tests that
    /// duplicates are merged. The sync reply's lang "de" must appear in the filter request, and
    /// only task 3 has a close route.
    /// </summary>
    private static Dictionary<string, string> Routes() => new()
    {
        ["GET /api/v1/tasks?project_id=p1&limit=200"] = Page("c2",
            Task("1", "p1", 4, "10:00", """{"date":"2026-12-20","is_recurring":false}"""), Task("2", "p1", 1, "12:00")),
        ["GET /api/v1/tasks?project_id=p1&limit=200&cursor=c2"] = Page(null,
            Task("3", "p1", 3, "11:00", """{"date":"2026-12-18T09:00:00","datetime":"2026-12-18T09:00:00Z","string":"every day","is_recurring":true}""")),
        ["POST /api/v1/sync"] = """{"user":{"lang":"de"},"filters":[{"id":7,"name":"Urgent","query":"p1","color":30,"item_order":1}]}""",
        ["GET /api/v1/tasks/filter?query=p1&lang=de&limit=200"] = Page(null, Task("1", "p1", 4, "10:00"), Task("4", "p2", 2, "09:00")),
        ["GET /api/v1/projects"] = """{"results":[{"id":"p1","name":"Work"}],"next_cursor":"n2"}""",
        ["GET /api/v1/projects?cursor=n2"] = """{"results":[{"id":"p2","name":"Home"}],"next_cursor":null}""",
        ["POST /api/v1/tasks/3/close"] = "204",
    };

    /// <summary>
    /// PanelA mixes a project and a filter; PanelB shares only the filter, so both panels hold
    /// tasks 1 and 4.
    /// </summary>
    private static readonly PanelSource PanelA = new("panel-a", "todoist", [new("proj:p1", "Work", "p1"), new("filt:7", "Urgent", "7")]);
    private static readonly PanelSource PanelB = new("panel-b", "todoist", [new("filt:7", "Urgent", "7")]);

    /// <summary>
    /// Passing the same state store into a second Create simulates a restart that keeps read marks.
    /// </summary>
    private static (TodoistProvider Provider, TodoistFakeHandler Handler) Create(IStateStore? state = null, Dictionary<string, string>? routes = null)
    {
        var handler = new TodoistFakeHandler(routes ?? Routes());
        var provider = new TodoistProvider(
            token => new TodoistApiClient(new HttpClient(handler), token, NullLogger<TodoistApiClient>.Instance),
            new TodoistCredentials(),
            new TodoistReadStore(state ?? new InMemoryStateStore(), NullLogger<TodoistReadStore>.Instance),
            NullLogger<TodoistProvider>.Instance);
        provider.Configure("todoist:acc");
        return (provider, handler);
    }

    [Fact]
    public async Task Panel_of_projects_and_filters_reads_all_pages_once_newest_first_with_badges()
    {
        var (provider, handler) = Create();

        var result = await provider.QueryAsync(PanelA, new FilterDefinition(), default);

        Assert.Empty(result.Errors);
        // Tasks are ordered by updated time, newest first: 2 at 12:00, 3 at 11:00, 1 at 10:00, 4
        // at 09:00. Task 1 appears once even though two sources return it.
        Assert.Equal(["2", "3", "1", "4"], result.Items.Select(i => i.Id));
        var first = result.Items.Single(i => i.Id == "1");
        // API priority 4 shows as the P1 warning badge, 3 as P2 and 2 as P3, while priority 1 gets
        // no badge, as task 2 shows.
        Assert.Equal(new Badge("P1", BadgeKind.Warning), first.Badges[0]);
        Assert.EndsWith(": 2026-12-20", first.Badges[1].Text);
        // A date-only due value marks the item as due all day.
        Assert.True(first.IsDueAllDay);
        Assert.Equal(["P2", "P3"], result.Items.Where(i => i.Id is "3" or "4").Select(i => i.Badges[0].Text));
        Assert.Empty(result.Items.Single(i => i.Id == "2").Badges);
        Assert.All(handler.Requests, r => Assert.EndsWith("Bearer tok", r));
    }

    [Fact]
    public async Task Detail_and_recurrence_of_one_panel_survive_another_panels_refresh_and_complete_posts_close()
    {
        var (provider, handler) = Create();
        var itemsA = (await provider.QueryAsync(PanelA, new FilterDefinition(), default)).Items;
        // Refreshing PanelB must not drop the tasks that PanelA's items still point to.
        await provider.QueryAsync(PanelB, new FilterDefinition(), default);

        var detail = await provider.GetDetailAsync(itemsA.Single(i => i.Id == "3"), default);
        Assert.Equal("Notes 3", detail.TextBody);
        Assert.Equal(["Description", "Due", "Priority", "Labels"], detail.Fields.Select(f => f.Label));
        // Task 3's due datetime is shown as "2026-12-18 09:00", and its API priority 3 as "Medium
        // (P2)".
        Assert.Equal(["Notes 3", "2026-12-18 09:00", "Medium (P2)", "work"], detail.Fields.Select(f => f.Value));

        Assert.True(provider.IsRecurring(itemsA.Single(i => i.Id == "3")));
        Assert.False(provider.IsRecurring(itemsA.Single(i => i.Id == "1")));
        await provider.CompleteAsync(itemsA.Single(i => i.Id == "3"), default);
        Assert.Contains("POST /api/v1/tasks/3/close Bearer tok", handler.Requests);

        // Task 2 has no close route, so the fake answers 404 and the exception carries that
        // status.
        var failed = await Assert.ThrowsAsync<HttpRequestException>(() => provider.CompleteAsync(itemsA.Single(i => i.Id == "2"), default));
        Assert.Equal(HttpStatusCode.NotFound, failed.StatusCode);
    }

    [Fact]
    public async Task Read_marks_and_mark_all_on_a_filter_panel_are_kept_across_a_restart()
    {
        var state = new InMemoryStateStore();
        var (provider, _) = Create(state);
        var itemsA = (await provider.QueryAsync(PanelA, new FilterDefinition(), default)).Items;
        await provider.QueryAsync(PanelB, new FilterDefinition(), default);

        // Marking PanelB all read covers tasks 1 and 4; task 2 is then marked through a PanelA
        // item.
        await provider.MarkAllAsReadAsync(PanelB, default);
        await provider.MarkAsReadAsync(itemsA.Single(i => i.Id == "2"), true, default);

        var (restarted, _) = Create(state);
        var unread = await restarted.QueryAsync(PanelA, new FilterDefinition { UnreadOnly = true }, default);
        // In PanelA only task 3 was never marked, so it is the only unread item after the restart.
        Assert.Equal(["3"], unread.Items.Select(i => i.Id));

        await restarted.MarkAsReadAsync(itemsA.Single(i => i.Id == "4"), false, default);
        var again = await Create(state).Provider.QueryAsync(PanelA, new FilterDefinition(), default);
        // With task 4 unmarked, the read items are 2 and 1, in newest-first order.
        Assert.Equal(["2", "1"], again.Items.Where(i => i.IsRead).Select(i => i.Id));
    }

    [Fact]
    public async Task Token_test_all_project_pages_filters_and_health()
    {
        var handler = new TodoistFakeHandler(Routes());
        var client = new TodoistApiClient(new HttpClient(handler), "tok", NullLogger<TodoistApiClient>.Instance);

        // A null result means the token was accepted.
        Assert.Null(await client.TestConnectionAsync(default));
        Assert.Equal(["Work", "Home"], (await client.GetProjectsAsync()).Select(p => p.Name));
        var filter = Assert.Single(await client.GetFiltersAsync());
        // The numeric filter id 7 and color 30 from the sync JSON are expected back as strings.
        Assert.Equal(("7", "Urgent", "p1", "30", 1), (filter.Id, filter.Name, filter.Query, filter.Color, filter.Order));
        // The count is 3: two tasks on the first page and one on the cursor page.
        Assert.Equal(3, (await client.GetTasksAsync(["p1"])).Count);

        var denied = new TodoistApiClient(new HttpClient(new TodoistFakeHandler(new() { ["GET /api/v1/projects"] = "401" })), "bad", NullLogger<TodoistApiClient>.Instance);
        Assert.Equal("Invalid API token", await denied.TestConnectionAsync(default));

        var (provider, _) = Create();
        Assert.Equal(HealthStatus.Ok, (await provider.CheckHealthAsync(PanelA, default)).Status);
        var items = (await provider.QueryAsync(PanelA, new FilterDefinition(), default)).Items;
        // Task 4 is in project p2, whose name "Home" comes only from the second projects page.
        Assert.Equal("Home", items.Single(i => i.Id == "4").SourceName);

        var unconfigured = Create().Provider;
        // Clearing the account key leaves no token, so the health check reports an error.
        unconfigured.Configure(null);
        Assert.Equal(HealthStatus.Error, (await unconfigured.CheckHealthAsync(PanelA, default)).Status);
    }

    [Fact]
    public void Project_with_null_timestamps_reads_them_as_null()
    {
        var project = JsonSerializer.Deserialize<TodoistProject>("""{"id":"p1","name":"Work","created_at":null,"updated_at":"2026-12-01T10:00:00Z"}""")!;

        Assert.Null(project.CreatedAt);
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero), project.UpdatedAt);
    }

    [Fact]
    public void Tasks_read_after_the_store_is_full_stay_read()
    {
        var store = new TodoistReadStore(new InMemoryStateStore(), NullLogger<TodoistReadStore>.Instance);
        // Marks t0 through t5002, 5003 ids in all. Only the first three are forgotten, so the
        // store keeps the newest 5000.
        for (var i = 0; i <= 5002; i++)
            store.MarkAsRead($"t{i}");

        Assert.Equal([false, false, false, true, true, true], new[] { "t0", "t1", "t2", "t3", "t5001", "t5002" }.Select(store.IsRead));
    }
}
