/*
 * Adapts a Jira server to the inbox's provider interfaces. Panel queries run JQL through a paged
 * client, map each issue to a work item and cache every sub-query's mapped results so
 * mark-all-read can cover them later. The detail view fetches one issue with rendered content,
 * builds HTML from its description and comments, and rewrites root-relative links against the
 * configured base URL. Apart from the connection test, every server call goes through Guarded,
 * which needs Configure to have produced a client and which, after an authentication failure,
 * refuses further calls until Configure runs again. Read state lives in the local read store,
 * keyed by issue key and updated time.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using Microsoft.Extensions.Logging;

namespace DevInbox.Providers.Jira;

/// <summary>
/// Source provider for Jira. Panel sources are JQL queries whose results are normalised
/// into <see cref="WorkItem"/> instances; issues can additionally be searched live
/// through the dynamic search box.
/// </summary>
public sealed partial class JiraProvider : ISourceProvider, IReadStateSource, ISearchableSource, IWorklogSource
{
    /// <summary>Identifier of this provider type within settings files.</summary>
    public const string ProviderId = "jira";

    /// <summary>Source id used for the panel results of the dynamic search item.</summary>
    public const string SearchSourceId = "search";

    /// <summary>
    /// Upper bound per search request; LoadAsync asks for the smaller of this and what is still
    /// missing, so a limit of 250 is fetched as pages of 100, 100 and 50.
    /// </summary>
    private const int PageSize = 100;

    /// <summary>
    /// Matches a bare issue key such as ABC-123 (a letter, then letters, digits or underscores, a
    /// hyphen and digits); SearchAsync then fetches that issue directly instead of running a text
    /// search.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_]*-\d+$", RegexOptions.None, 1000)]
    private static partial Regex IssueKey();

    /// <summary>
    /// Used by WithOrder to decide whether the JQL already sorts; it matches case-insensitively and
    /// at word boundaries anywhere in the query.
    /// </summary>
    [GeneratedRegex(@"\border\s+by\b", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex OrderBy();

    /// <summary>
    /// Captures double-quoted href or src values that begin with one slash; the second character
    /// class rejects protocol-relative //host URLs and a bare "/".
    /// </summary>
    [GeneratedRegex("(?<attr>href|src)\\s*=\\s*\"(?<path>/[^/\"][^\"]*)\"", RegexOptions.IgnoreCase, 2000)]
    private static partial Regex RootRelativeLink();

    private readonly IJiraClientFactory _factory;
    private readonly ICredentialStore _credentials;
    private readonly JiraReadStore _readState;
    private readonly ILogger<JiraProvider> _logger;
    /// <summary>
    /// Mapped results of the most recent load per panel sub-query, keyed "PanelId|SourceId";
    /// Configure clears it whenever the options instance changes.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<WorkItem>> _lastResults = new(StringComparer.Ordinal);

    /// <summary>
    /// Null until Configure supplies options; GetDetailAsync and ToWorkItem dereference it with the
    /// null-forgiving operator, relying on a configured client.
    /// </summary>
    private JiraOptions? _options;
    /// <summary>
    /// Null means not configured, which makes Guarded throw InvalidOperationException.
    /// </summary>
    private IJiraClient? _client;
    /// <summary>
    /// Set by Guarded when a call raises an authentication error; while set, Guarded rejects every
    /// call and SearchAsync returns nothing. Only Configure clears it.
    /// </summary>
    private JiraAuthenticationException? _loginFailure;

    /// <summary>Creates the provider. Configure it with <see cref="Configure"/> before use.</summary>
    public JiraProvider(IJiraClientFactory factory, ICredentialStore credentials,
        JiraReadStore readState, ILogger<JiraProvider> logger)
    {
        _factory = factory;
        _credentials = credentials;
        _readState = readState;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Id => ProviderId;

    /// <inheritdoc />
    public string DisplayName => "Jira";

    /// <inheritdoc />
    public ProviderKind Kind => ProviderKind.Ticket;

    /// <inheritdoc />
    public FilterSchema FilterSchema => FilterSchema.Ticket;

    /// <summary>Whether a connection has been configured.</summary>
    public bool IsConfigured => _client is not null;

    /// <summary>
    /// Applies connection options and secret from configuration. Must be called whenever
    /// the settings change; <see langword="null"/> clears the connection.
    /// </summary>
    public void Configure(JiraOptions? options)
    {
        // Cleared before the reference check, so re-applying the same options object still resumes
        // requests paused by a login failure.
        _loginFailure = null;
        // The same instance keeps the existing client and cached results.
        if (ReferenceEquals(options, _options))
        {
            return;
        }

        _options = options;
        _lastResults.Clear();
        // The factory receives a lambda rather than the password, so the credential store, keyed
        // by the base URL, is consulted whenever the client invokes it.
        _client = options is null ? null : _factory.Create(options, () => _credentials.GetPassword(JiraOptions.CredentialKeyFor(options.BaseUrl)));
    }

    /// <summary>Connects with possibly unsaved connection values and reports what the server answered.</summary>
    /// <param name="options">Connection options to test.</param>
    /// <param name="secret">Password or token to use for the test.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException"><paramref name="options"/> is <see langword="null"/>.</exception>
    /// <exception cref="JiraException">Connection or protocol failure.</exception>
    public async Task<JiraConnectionInfo> TestConnectionAsync(JiraOptions options, string? secret, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A separate client built from the given values, bypassing _client, _loginFailure and
        // Guarded, so testing unsaved settings leaves the configured connection untouched.
        var client = _factory.Create(options, () => secret);
        var server = await client.GetServerInfoAsync(ct).ConfigureAwait(false);

        string? user = null;
        // Anonymous mode skips the user lookup, leaving the user null.
        if (options.AuthMode != JiraAuthMode.Anonymous)
        {
            var myself = await client.GetMyselfAsync(ct).ConfigureAwait(false);
            user = myself.DisplayName ?? myself.Name;
        }

        return new JiraConnectionInfo(server.ServerTitle ?? "Jira", server.Version, user);
    }

    /// <summary>Gets the logged-in user's own Jira favourite filters.</summary>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="JiraException">Loading the filters failed.</exception>
    public Task<IReadOnlyList<JiraFilter>> GetFavouriteFiltersAsync(CancellationToken ct)
        => Guarded(client => client.GetFavouriteFiltersAsync(ct));

    /// <summary>Number of issues a JQL query currently returns.</summary>
    /// <param name="jql">JQL query.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="JiraException">The query failed.</exception>
    public Task<int> CountAsync(string jql, CancellationToken ct)
        => Guarded(client => client.CountAsync(jql, ct));

    /// <inheritdoc />
    public async Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition? filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);

        var items = new List<WorkItem>();
        var errors = new List<SourceError>();

        // Each sub-query may load up to MaxItems issues, so a panel can fetch MaxItems times its
        // source count before merging.
        foreach (var query in source.Sources)
        {
            try
            {
                var loaded = await LoadAsync(WithOrder(query.Address), source.MaxItems, ct).ConfigureAwait(false);
                var mapped = loaded.Select(issue => ToWorkItem(issue, query.Id)).ToList();
                // Stored only on success, so a failed sub-query keeps its earlier cached entry.
                _lastResults[source.PanelId + "|" + query.Id] = mapped;
                items.AddRange(mapped);
            }
            catch (JiraException ex) when (source.Sources.Count > 1)
            {
                errors.Add(new SourceError(query.Id, query.Name, ex.Message));
            }
        }

        // Duplicates across sources keep their first occurrence in source order, then the newest
        // come first and the list is cut to MaxItems. Two sources of 30 items sharing 10, with
        // MaxItems 40, give 50 unique items and the 40 newest are kept.
        var merged = new List<WorkItem>();
        merged.AddRange(items
            .GroupBy(i => i.Id)
            .Select(g => g.First())
            .OrderByDescending(i => i.Timestamp)
            .Take(source.MaxItems));

        return new QueryResult(merged, errors);
    }

    private async Task<IReadOnlyList<JiraIssue>> LoadAsync(string jql, int max, CancellationToken ct)
    {
        var result = new List<JiraIssue>();
        string? pageToken = null;

        // Stops at the limit, on an empty page or when the server returns no next-page token.
        while (result.Count < max)
        {
            // Each page passes through Guarded, so an authentication failure mid-paging aborts the
            // whole load.
            var page = await Guarded(client => client.SearchAsync(jql, pageToken, Math.Min(PageSize, max - result.Count), ct)).ConfigureAwait(false);
            result.AddRange(page.Issues);
            pageToken = page.NextPageToken;
            if (page.Issues.Count == 0 || pageToken is null)
            {
                break;
            }
        }

        _logger.LogInformation("Jira query returned {Count} issues", result.Count);
        return result;
    }

    /// <inheritdoc />
    public async Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Rendered content supplies the HTML that BuildBodyHtml uses; a null issue becomes a
        // JiraException.
        var issue = await Guarded(client => client.GetIssueAsync(item.Id, withRenderedContent: true, ct)).ConfigureAwait(false)
            ?? throw new JiraException($"{item.Id} was not found or is not visible.");
        var fields = issue.Fields;

        var meta = new List<DetailField>
        {
            new("Key", issue.Key),
        };
        // Skips blank values so that missing fields produce no empty rows; Key is always the first
        // row.
        void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                meta.Add(new DetailField(key, value));
            }
        }
        Add("Status", fields.Status?.Name);
        Add("Type", fields.IssueType?.Name);
        Add("Priority", fields.Priority?.Name);
        // The dash fallback is never blank, so Assignee always gets a row.
        Add("Assignee", fields.Assignee?.DisplayName ?? "–");
        Add("Reporter", fields.Reporter?.DisplayName);
        Add("Project", fields.Project is null ? null : $"{fields.Project.Name} ({fields.Project.Key})");
        Add("Labels", fields.Labels is { Count: > 0 } labels ? string.Join(", ", labels) : null);
        if (JiraDate.Parse(fields.Created) is { } created)
        {
            meta.Add(DetailField.ForDate("Created", created));
        }

        if (JiraDate.Parse(fields.Updated) is { } updated)
        {
            meta.Add(DetailField.ForDate("Updated", updated));
        }

        Add("Worked", fields.Timetracking?.TimeSpent);

        // Rendered Jira HTML may contain server-relative links, which are made absolute before the
        // plain-text copy and the remote-resource check are derived.
        var bodyHtml = AbsolutizeLinks(BuildBodyHtml(issue), _options!.BaseUrl);
        // The rebuilt item carries the caller's IsRead instead of the read store's value, so
        // opening the detail does not change how the item is shown.
        return new ItemDetail(ToWorkItem(issue, item.SourceId) with { IsRead = item.IsRead }, meta, bodyHtml, HtmlText.ToPlainText(bodyHtml))
        {
            HasRemoteContent = HtmlText.HasRemoteResources(bodyHtml),
        };
    }

    internal WorkItem ToWorkItem(JiraIssue issue, string sourceId)
    {
        var fields = issue.Fields;
        // The timestamp falls back from updated to created to MinValue, so issues without
        // parseable dates sort last in QueryAsync.
        var updated = JiraDate.Parse(fields.Updated);
        var created = JiraDate.Parse(fields.Created);
        var status = fields.Status?.Name ?? "?";
        // Status category chooses the badge colour: "indeterminate" gives Info, "new" gives
        // Success, and anything else, including "done" or a missing category, gives Neutral.
        var badgeKind = fields.Status?.StatusCategory?.Key switch
        {
            "indeterminate" => BadgeKind.Info,
            "new" => BadgeKind.Success,
            _ => BadgeKind.Neutral,
        };
        var assignee = fields.Assignee?.DisplayName;
        return new WorkItem(
            ProviderId,
            sourceId,
            issue.Key,
            (issue.Key + " " + fields.Summary).Trim(),
            updated ?? created ?? DateTimeOffset.MinValue,
            assignee ?? UiText.Pick("Nicht zugewiesen", "Unassigned"),
            new Uri(_options!.BaseUrl, "browse/" + Uri.EscapeDataString(issue.Key)).ToString(),
            _readState.IsRead(issue.Key, updated),
            [new Badge(status, badgeKind, "Status")])
        {
            // A due date is set only outside the done category and only for an exact yyyy-MM-dd
            // value; IsDueAllDay is true even when Due stays null.
            Updated = updated,
            Due = !string.Equals(fields.Status?.StatusCategory?.Key, "done", StringComparison.OrdinalIgnoreCase)
                && DateOnly.TryParseExact(fields.Duedate?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dueDay)
                    ? WorkItem.AllDayDue(dueDay)
                    : null,
            IsDueAllDay = true,
            Preview = string.Join(
                " · ",
                new[] { fields.IssueType?.Name, status, fields.Priority?.Name, assignee ?? UiText.Pick("nicht zugewiesen", "unassigned") }
                    .Where(s => !string.IsNullOrWhiteSpace(s))),
            SourceName = fields.Project?.Key,
            SearchText = string.Join(' ',
                new[] { issue.Key, fields.Summary, fields.Project?.Name, fields.Reporter?.DisplayName, assignee }
                .Concat(fields.Labels ?? [])
                .Where(s => !string.IsNullOrWhiteSpace(s))),
        };
    }

    internal static string BuildBodyHtml(JiraIssue issue)
    {
        var body = new StringBuilder();
        var description = issue.RenderedFields?.Description;
        // The rendered description is inserted as HTML without encoding; a blank one is replaced
        // by a localized placeholder.
        body.Append(string.IsNullOrWhiteSpace(description)
            ? UiText.Pick("<p><i>Keine Beschreibung.</i></p>", "<p><i>No description.</i></p>")
            : description);

        var comments = issue.Fields.Comment?.Comments ?? [];
        // Raw and rendered comments are paired by index, and the rendered list may be shorter or
        // missing.
        var rendered = issue.RenderedFields?.Comment?.Comments ?? [];
        if (comments.Count > 0)
        {
            // The count shows the server's Total when present, which can exceed the comments
            // actually listed.
            body.Append(CultureInfo.InvariantCulture, $"<hr><h3>{UiText.Pick("Kommentare", "Comments")} ({issue.Fields.Comment?.Total ?? comments.Count})</h3>");
            for (var index = 0; index < comments.Count; index++)
            {
                var author = WebUtility.HtmlEncode(comments[index].Author?.DisplayName ?? "?");
                // Shown in local time as dd.MM.yyyy HH:mm, or empty when the date cannot be
                // parsed.
                var created = JiraDate.Parse(comments[index].Created)?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
                // Rendered HTML is preferred; otherwise the raw body is HTML-encoded and wrapped
                // in a paragraph, as the author name is.
                var text = index < rendered.Count && !string.IsNullOrEmpty(rendered[index].Body)
                    ? rendered[index].Body
                    : "<p>" + WebUtility.HtmlEncode(comments[index].Body ?? string.Empty) + "</p>";
                body.Append(CultureInfo.InvariantCulture, $"<div style=\"border-left:3px solid #ccc;padding-left:8px;margin:10px 0\"><b>{author}</b> <span style=\"color:#777\">{created}</span>{text}</div>");
            }
        }

        return body.ToString();
    }

    /// <summary>
    /// Makes server-relative <c>href</c> and <c>src</c> URLs in rendered Jira HTML absolute.
    /// </summary>
    internal static string AbsolutizeLinks(string html, Uri baseUrl)
    {
        var origin = baseUrl.GetLeftPart(UriPartial.Authority);
        try
        {
            return RootRelativeLink().Replace(html, m => $"{m.Groups["attr"].Value}=\"{origin}{m.Groups["path"].Value}\"");
        }
        catch (RegexMatchTimeoutException)
        {
            // On a regex timeout the HTML is returned unchanged.
            return html;
        }
    }

    /// <inheritdoc />
    public async Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct)
    {
        try
        {
            // The current-user call serves as the probe; Guarded raises InvalidOperationException
            // when not configured and JiraAuthenticationException while paused, both turned into
            // an Error status.
            await Guarded(client => client.GetMyselfAsync(ct)).ConfigureAwait(false);
            return ProviderHealth.Ok;
        }
        catch (Exception ex) when (ex is JiraException or JiraAuthenticationException or InvalidOperationException)
        {
            return new ProviderHealth(HealthStatus.Error, ex.Message);
        }
    }

    // Read state is a local overlay keyed by issue key + updated.

    /// <inheritdoc />
    public Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Stores the key together with the Updated value the item carried.
        _readState.SetRead(Enumerable.Repeat((item.Id, item.Updated), 1), read);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task MarkAllAsReadAsync(PanelSource source, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Every result of the last load is covered (the panel list can be truncated
        // by the dedup/limit used for display).
        IEnumerable<WorkItem> items = source.Sources.SelectMany(
            s => _lastResults.GetValueOrDefault(source.PanelId + "|" + s.Id) ?? []);
        // Sources with no cached load contribute nothing.
        _readState.SetRead(items.Select(i => (i.Id, i.Updated)), true);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<WorkItem>> SearchAsync(string query, int maxResults, CancellationToken ct)
    {
        var trimmed = query?.Trim() ?? string.Empty;
        // Too-short input, no connection or a paused login yields an empty list instead of an
        // exception.
        if (_client is null || _loginFailure is not null || trimmed.Length < 2)
        {
            return [];
        }

        if (IssueKey().IsMatch(trimmed))
        {
            // Keys are uppercased before the lookup, so "abc-12" fetches ABC-12; an unknown key
            // gives an empty list.
            var issue = await Guarded(client => client.GetIssueAsync(trimmed.ToUpperInvariant(), false, ct)).ConfigureAwait(false);
            return issue is null ? [] : [ToWorkItem(issue, SearchSourceId)];
        }

        var terms = TextSearchTerms(trimmed);
        // Checked after sanitising, so input made mostly of symbols, such as "#$%x", is rejected
        // even though it passed the earlier length check.
        if (terms.Length < 3)
        {
            return [];
        }

        // The terms hold only letters, digits, spaces, '.', '@' and '_', so they cannot close the
        // quoted JQL literal. One page of maxResults is fetched, without paging.
        var page = await Guarded(client => client.SearchAsync("text ~ \"" + terms + "\" ORDER BY updated DESC", null, maxResults, ct)).ConfigureAwait(false);
        return [.. page.Issues.Select(i => ToWorkItem(i, SearchSourceId))];
    }

    /// <summary>Keeps Jira's word matching while removing operators from the user's search input.</summary>
    internal static string TextSearchTerms(string query)
    {
        var terms = new StringBuilder(query.Length);
        foreach (var c in query)
        {
            // Any other character becomes a space, so `foo "bar" OR-baz` becomes `foo bar OR baz`
            // once the split drops the empty entries.
            terms.Append(char.IsLetterOrDigit(c) || c is ' ' or '.' or '@' or '_' ? c : ' ');
        }

        return string.Join(' ', terms.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Adds a stable order when a filter's JQL doesn't define one.</summary>
    internal static string WithOrder(string jql)
        => OrderBy().IsMatch(jql) ? jql : jql.Trim() + " ORDER BY updated DESC";

    /// <inheritdoc />
    public async Task AddWorklogAsync(string itemId, DateTimeOffset started, TimeSpan duration, string? comment, CancellationToken ct)
    {
        // Rounded to whole minutes, at least one minute.
        var seconds = (int)Math.Max(60, Math.Round(duration.TotalMinutes) * 60);
        // Math.Round uses to-even rounding by default, so 150 seconds (2.5 minutes) becomes 120
        // seconds and 20 seconds is raised to 60.
        await Guarded(async client =>
        {
            await client.AddWorklogAsync(itemId, started, seconds, comment, ct).ConfigureAwait(false);
            // The value only satisfies Guarded's Task<T> signature.
            return true;
        }).ConfigureAwait(false);
        _logger.LogInformation("Jira worklog added ({Minutes} min)", seconds / 60);
    }

    private async Task<T> Guarded<T>(Func<IJiraClient, Task<T>> call)
    {
        var client = _client ?? throw new InvalidOperationException("Jira connection not configured.");
        // Read once into a local so the check and the message use the same instance.
        var failure = _loginFailure;
        if (failure is not null)
        {
            // The stored failure is not rethrown; a new exception carries its message plus the
            // pause notice.
            throw new JiraAuthenticationException(failure.Message + " Paused until the connection settings are saved again.");
        }

        try
        {
            return await call(client).ConfigureAwait(false);
        }
        catch (JiraAuthenticationException ex)
        {
            // Only authentication errors pause the provider; other exceptions pass through without
            // setting it.
            _loginFailure = ex;
            _logger.LogWarning("Jira login failed; requests paused until the connection settings change");
            throw;
        }
    }
}
