/*
 * Turns GitHub pull request searches and failed workflow runs into WorkItem rows, detail panels
 * and read state for the inbox. Configure sets the options and builds the client, and every later
 * call goes through the Client property, which throws until then. QueryAsync loads each panel
 * source by address prefix: "runs:" and "myruns:" list failed runs, and anything else is a search
 * query, optionally prefixed "ready:". It merges pull requests that match several sources into one
 * row and caches the panel's rows for MarkAllAsReadAsync. GetDetailAsync parses a row id back into
 * a run or pull request and builds HTML and fields for it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using Microsoft.Extensions.Logging;

namespace DevInbox.Providers.GitHub;

/// <summary>
/// GitHub: Code-Reviews, Pipelines — und fertig-zum-Mergen.
///
/// <para>
/// "Ready to merge" is not an attribute GitHub stores. It is the conjunction of
/// four independent facts: <c>not draft + approved + checks green (or none)
/// + not conflicting</c>. GitHub's search qualifier grammar has no way to say it,
/// so the provider offers a search mode (<c>ready:&lt;query&gt;</c>) that filters
/// the search results itself.
/// </para>
///
/// <para>
/// Pipelines and reviews are deliberately modelled as <c>WorkItem</c>s rather than
/// a parallel type hierarchy: both need</para>
/// <list type="bullet">
///   <item>one row per pull request, even when several sources match it, and one
///         failed run per workflow and branch;</item>
///   <item>a stable id for read-state (<c>owner/repo#number</c>);</item>
///   <item>searchable text;</item>
///   <item>a detail panel that can show more: every review, every check, every
///         failed job and step (<see cref="GetDetailAsync"/>);</item>
///   <item>Enter / <c>O</c> to open it in the browser (<c>WorkItem.Link</c>).</item>
/// </list>
/// </summary>
public sealed class GitHubProvider : ISourceProvider, IReadStateSource
{
    /// <summary>
    /// Stamped on every WorkItem this provider creates, so rows can be routed back to it.
    /// </summary>
    public const string ProviderId = "github";

    private IGitHubClientFactory _factory;
    private ICredentialStore _credentials;
    private GitHubReadStore _readState;
    /// <summary>
    /// Rows of the latest QueryAsync per panel id. MarkAllAsReadAsync marks exactly these rows, and
    /// Configure empties the dictionary when the connection changes.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyList<WorkItem>>
        _lastResults = new(StringComparer.Ordinal);
    private ILogger<GitHubProvider> _logger;

    /// <summary>
    /// The client is not built here; until Configure receives options, IsConfigured is false and
    /// every call through Client throws InvalidOperationException.
    /// </summary>
    public GitHubProvider(
        IGitHubClientFactory factory,
        ICredentialStore credentials,
        GitHubReadStore readState,
        ILogger<GitHubProvider> logger)
    {
        _factory = factory;
        _credentials = credentials;
        _readState = readState;
        _logger = logger;
    }

    /// <summary>
    /// Both pull request rows and run rows report the Ticket kind and filter schema.
    /// </summary>
    public string Id => ProviderId;
    public string DisplayName => "GitHub";
    public ProviderKind Kind => ProviderKind.Ticket;
    public FilterSchema FilterSchema => FilterSchema.Ticket;

    // ------------------------------------------------------------------
    // Configuration
    // ------------------------------------------------------------------

    public bool IsConfigured => _client != null;

    // The connection this provider is configured for — or none.
    private GitHubOptions _options;
    /// <summary>
    /// Built by Configure and null while unconfigured; the Client property guards every use.
    /// </summary>
    private IGitHubClient _client;
    /// <summary>
    /// Viewer login cached by LoginAsync for "myruns:" and refreshed by CheckHealthAsync; Configure
    /// resets it so another account's login is never reused.
    /// </summary>
    private string _login;

    /// <summary>
    /// Points the provider at a connection and its token; called by the facade,
    /// again whenever the GitHub connection changes.
    /// </summary>
    public void Configure(GitHubOptions options)
    {
        // Passing the same options again (as compared by ==) keeps the client, cached login and
        // panel results as they are.
        if (options == _options)
        {
            return;
        }

        _options = options;
        _login = null;
        _lastResults.Clear();
        // The token is passed as a callback that looks the password up under the host's credential
        // key, not as a value read now; null options leave the provider unconfigured.
        _client = options == null
            ? null
            : _factory.Create(options, () => _credentials.GetPassword(GitHubOptions.CredentialKeyFor(options.Host)));
    }

    /// <summary>
    /// Checks a token before it is saved: a throwaway client with the given token asks for the
    /// viewer, and the provider's own client, login and cache stay untouched.
    /// </summary>
    public Task<GitHubConnectionInfo> TestConnectionAsync(
        GitHubOptions options, string token, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        var client = _factory.Create(options, () => token);
        return client.GetViewerAsync(ct);
    }

    // ------------------------------------------------------------------
    // Count / query
    // ------------------------------------------------------------------

    public async Task<int> CountAsync(string address, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Run addresses count the newest failed run per workflow and branch; any other address
        // counts the search hits, asking for at most 100, after the "ready:" filter when present.
        if (address.StartsWith("runs:", StringComparison.Ordinal)
            || address.StartsWith("myruns:", StringComparison.Ordinal))
        {
            return (await LoadRunsAsync(address, ct).ConfigureAwait(false)).Value.Count;
        }

        return (await LoadPullRequestsAsync(address, 100, ct).ConfigureAwait(false)).Value.Count;
    }

    public async Task<QueryResult> QueryAsync(
        PanelSource source, FilterDefinition filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);

        // A pull request can match several sources (authored by me AND requesting a
        // review) — one item, with every matching source named on it.
        var pullRequests = new Dictionary<string, (GitHubPullRequest Pr, string SourceId, List<string> Roles)>(StringComparer.Ordinal);
        var items = new List<WorkItem>();
        var errors = new List<SourceError>();
        // Source names become role badges only when more than one pull request source feeds the
        // panel; with a single one every row would carry the same badge.
        var prSources = source.Sources.Count(s => !IsRunsAddress(s.Address));

        foreach (var query in source.Sources)
        {
            try
            {
                // Run items need no merging: their ids are unique per run, so they go straight
                // into the list.
                if (IsRunsAddress(query.Address))
                {
                    var runsResult = await LoadRunsAsync(query.Address, ct).ConfigureAwait(false);
                    items.AddRange(runsResult.Value.Select(r => ToWorkItem(r, query.Id)));
                    errors.AddRange(runsResult.Warnings.Select(w => new SourceError(query.Id, query.Name, w)));
                    continue;
                }

                // Each source may return up to MaxItems hits; the cut to MaxItems happens once,
                // after merging.
                var result = await LoadPullRequestsAsync(query.Address, source.MaxItems, ct).ConfigureAwait(false);
                foreach (var pr in result.Value)
                {
                    var id = PullRequestId(pr);
                    if (!pullRequests.TryGetValue(id, out var entry))
                    {
                        entry = (pr, query.Id, new List<string>());
                        pullRequests[id] = entry;
                    }

                    if (!entry.Roles.Contains(query.Name))
                    {
                        entry.Roles.Add(query.Name);
                    }
                }

                errors.AddRange(result.Warnings.Select(w => new SourceError(query.Id, query.Name, w)));
            }
            catch (GitHubException error) when (source.Sources.Count > 1)
            {
                errors.Add(new SourceError(query.Id, query.Name, error.Message));
            }
        }

        // Merge in a second pass so "authored by me" and "requests my review" are
        // one row, not two.
        items.AddRange(pullRequests.Values.Select(e =>
            ToWorkItem(e.Pr, e.SourceId, prSources > 1 ? e.Roles : Array.Empty<string>())));

        // Runs and pull requests are sorted together newest first; items with no date got
        // DateTimeOffset.MinValue and sort to the end.
        var merged = items
            .OrderByDescending(i => i.Timestamp)
            .Take(source.MaxItems)
            .ToList();

        // Cached before returning so MarkAllAsReadAsync marks what the user is looking at.
        _lastResults[source.PanelId] = merged;
        _logger.LogInformation("GitHub panel returned {Count} items ({Errors} source errors)", merged.Count, errors.Count);
        // Several sources can report the same warning; duplicates per source id and message are
        // dropped.
        return new QueryResult(merged, errors.DistinctBy(e => (e.SourceId, e.Message)).ToList());
    }

    private static bool IsRunsAddress(string address)
        => address.StartsWith("runs:", StringComparison.Ordinal)
           || address.StartsWith("myruns:", StringComparison.Ordinal);

    // ------------------------------------------------------------------
    // Loading
    // ------------------------------------------------------------------

    /// <summary>
    /// Everything after the first colon is a GitHub search query; the
    /// <c>ready:&lt;query&gt;</c> prefix keeps only merge-ready pull requests.
    /// </summary>
    private async Task<GitHubResult<IReadOnlyList<GitHubPullRequest>>> LoadPullRequestsAsync(
        string address, int max, CancellationToken ct)
    {
        // Example: "ready:is:open review-requested:@me" becomes the query "is:open
        // review-requested:@me sort:updated-desc" with the merge-ready filter on. Any prefix
        // before the first colon is cut off, and an address without a colon is used whole, because
        // IndexOf returns -1 and the slice starts at 0.
        var mergeReady = address.StartsWith("ready:", StringComparison.Ordinal);
        var raw = address[(address.IndexOf(':', StringComparison.Ordinal) + 1)..].Trim();
        // Whitespace-only text after the prefix ends up here too, since the remainder is trimmed.
        if (raw.Length == 0)
        {
            throw new GitHubException("Empty search query.");
        }

        // Newest change first, unless the query sorts itself.
        var query = raw.Contains("sort:", StringComparison.OrdinalIgnoreCase)
            ? raw
            : raw + " sort:updated-desc";
        var searched = await Client.SearchPullRequestsAsync(query, max, ct).ConfigureAwait(false);
        // The "ready:" filter runs after the search, so a merge-ready panel can show fewer than
        // max rows even when more candidates exist.
        if (!mergeReady)
        {
            return searched;
        }

        // Merge-readiness has no search qualifier; the results are filtered here.
        return searched with { Value = new List<GitHubPullRequest>(searched.Value.Where(IsReadyToMerge)) };
    }

    private async Task<GitHubResult<IReadOnlyList<GitHubWorkflowRun>>> LoadRunsAsync(
        string address, CancellationToken ct)
    {
        var mine = address.StartsWith("myruns:", StringComparison.Ordinal);
        // Example: "runs:octo/app@main" gives repository "octo/app" and branch "main"; without '@'
        // the branch is null and every branch is listed.
        var spec = address[(address.IndexOf(':', StringComparison.Ordinal) + 1)..].Trim();
        var at = spec.IndexOf('@', StringComparison.Ordinal);
        var repository = at < 0 ? spec : spec[..at];
        var branch = at < 0 ? null : spec[(at + 1)..];

        // "Mine" means the triggering actor / pusher: a scheduled workflow or
        // maintenance bot run is not anything a human needs to act on, while a
        // red run of their own push is.
        var actor = mine ? await LoginAsync(ct).ConfigureAwait(false) : null;
        // Runs older than the configured lookback, or 14 days when there are no options, are not
        // requested.
        var from = DateTimeOffset.UtcNow - (_options?.RunLookback ?? TimeSpan.FromDays(14));
        var listed = await Client.ListCompletedRunsAsync(repository, branch, actor, from, ct).ConfigureAwait(false);

        // GitHub lists every run. Keep the newest run per workflow and branch (a
        // green retry after a red run is a pipeline that RAN — showing the stale
        // failure would be a lie), and only the failures among those.
        var runs = listed.Value
            .Where(r => r.Status == "completed")
            .GroupBy(r => (r.WorkflowId, r.HeadBranch))
            .Select(g => g.MaxBy(r => r.CreatedAt)!)
            .Where(r => IsFailure(r.Conclusion))
            .ToList();

        return listed with { Value = runs };
    }

    /// <summary>
    /// Asked once per configuration; later calls reuse the cached login until Configure or
    /// CheckHealthAsync replace it.
    /// </summary>
    private async Task<string> LoginAsync(CancellationToken ct)
        => _login ??= (await Client.GetViewerAsync(ct).ConfigureAwait(false)).Login;

    // ------------------------------------------------------------------
    // One row → a detail panel that can show more
    // ------------------------------------------------------------------

    public async Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Run ids are tried first; they look like "owner/repo/runs/123" and contain no '#', so
        // they never parse as a pull request id.
        if (TryParseRunId(item.Id, out var repository, out var runId))
        {
            var run = await Client.GetRunAsync(repository, runId, ct).ConfigureAwait(false)
                ?? throw new GitHubException("The workflow run no longer exists.", 404);
            var jobs = await Client.GetJobsAsync(repository, runId, ct).ConfigureAwait(false);
            var html = BuildRunHtml(run, jobs);
            // The run is fetched again so the row text and badge reflect its current state, while
            // the read flag is carried over from the row.
            return new ItemDetail(ToWorkItem(run, item.SourceId) with { IsRead = item.IsRead },
                RunFields(run, repository), html, HtmlText.ToPlainText(html));
        }

        if (!TryParsePullRequestId(item.Id, out repository, out var number))
        {
            throw new GitHubException($"Unknown GitHub item \"{item.Id}\".");
        }

        var pr = await Client.GetPullRequestAsync(repository, number, ct).ConfigureAwait(false)
            ?? throw new GitHubException($"{item.Id} was not found or is not visible.", 404);

        // The row keeps its badges; the detail only refreshes the content.
        var prHtml = BuildPullRequestHtml(pr);
        // Roles are passed empty and the row's own badges are copied back, so the detail does not
        // lose the role badges computed from the panel's sources.
        var detail = new ItemDetail(ToWorkItem(pr, item.SourceId, Array.Empty<string>()) with
        {
            IsRead = item.IsRead,
            Badges = item.Badges,
        }, PullRequestFields(pr), prHtml, HtmlText.ToPlainText(prHtml));

        // The body is rendered GitHub HTML; images in it need remote content on.
        return detail with { HasRemoteContent = HtmlText.HasRemoteResources(prHtml) };
    }

    // ------------------------------------------------------------------
    // Health / read state
    // ------------------------------------------------------------------

    public async Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct)
    {
        // An unconfigured provider also lands in the catch, because Client throws
        // InvalidOperationException, and is reported as an Error health with that message.
        try
        {
            // Asked every time: the login cached by a first check says nothing of the token now.
            _login = (await Client.GetViewerAsync(ct).ConfigureAwait(false)).Login;
            return ProviderHealth.Ok;
        }
        catch (Exception error) when (error is GitHubException or GitHubAuthenticationException or InvalidOperationException)
        {
            return new ProviderHealth(HealthStatus.Error, error.Message);
        }
    }

    public Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Read state is stored against the id together with the item's Updated time, which is the
        // pair ToWorkItem later passes to IsRead.
        _readState.SetRead(new[] { (item.Id, item.Updated) }, read);
        return Task.CompletedTask;
    }

    public Task MarkAllAsReadAsync(PanelSource source, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A panel that has not been queried since the last Configure has no cached rows, and
        // nothing is marked.
        _readState.SetRead(
            (_lastResults.GetValueOrDefault(source.PanelId) ?? Array.Empty<WorkItem>()).Select(i => (i.Id, i.Updated)),
            true);
        return Task.CompletedTask;
    }

    private IGitHubClient Client
        => _client ?? throw new InvalidOperationException("GitHub connection not configured.");

    /// <summary>
    /// Fields with null or whitespace values are skipped by the local Add. Example Status: a draft
    /// with review required and pending checks joins to "Draft · review pending · checks running"
    /// in the English texts.
    /// </summary>
    private static List<DetailField> PullRequestFields(GitHubPullRequest pr)
    {
        var fields = new List<DetailField>();
        Add("PullRequest", PullRequestId(pr));
        Add("Status", string.Join(" · ", new[]
        {
            pr.IsDraft ? UiText.Pick("Entwurf", "Draft") : pr.State,
            ReviewText(pr.ReviewDecision),
            ChecksText(pr.ChecksState),
            pr.Mergeable == "CONFLICTING" ? UiText.Pick("Merge-Konflikt", "merge conflict") : null,
        }.Where(s => s != null)));
        Add("Branch", pr.HeadRefName == null ? null : $"{pr.HeadRefName} → {pr.BaseRefName}");
        Add("Author", pr.Author?.Login);
        Add("Assignee", pr.Assignees?.Nodes is { Count: > 0 } a ? string.Join(", ", a.Select(n => n.Login)) : null);
        Add("Labels", pr.Labels?.Nodes is { Count: > 0 } l ? string.Join(", ", l.Select(n => n.Name)) : null);
        if (pr.CreatedAt != null)
        {
            fields.Add(DetailField.ForDate("Created", pr.CreatedAt.Value));
        }

        if (pr.UpdatedAt != null)
        {
            fields.Add(DetailField.ForDate("Updated", pr.UpdatedAt.Value));
        }

        return fields;

        void Add(string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                fields.Add(new DetailField(key, value, null));
            }
        }
    }

    /// <summary>
    /// The attempt number is appended only from the second attempt on, e.g. "Failed (attempt 2)".
    /// </summary>
    private static List<DetailField> RunFields(GitHubWorkflowRun run, string repository)
    {
        var fields = new List<DetailField>
        {
            new("Workflow", $"{run.Name} #{run.RunNumber}", null),
            new("Status", ConclusionText(run.Conclusion)
                + (run.RunAttempt > 1 ? $" ({UiText.Pick("Versuch", "attempt")} {run.RunAttempt})" : string.Empty), null),
            new("Repository", repository, null),
        };
        if (!string.IsNullOrWhiteSpace(run.HeadBranch))
        {
            fields.Add(new("Branch", $"{run.HeadBranch} ({ShortSha(run.HeadSha)})", null));
        }

        // The actor who triggered the run is preferred over the run's actor.
        if ((run.TriggeringActor ?? run.Actor) is { Login: { } who })
        {
            fields.Add(new("Author", who, null));
        }

        if (run.CreatedAt != null)
        {
            fields.Add(DetailField.ForDate("Created", run.CreatedAt.Value));
        }

        if (run.UpdatedAt != null)
        {
            fields.Add(DetailField.ForDate("Updated", run.UpdatedAt.Value));
        }

        return fields;
    }

    /// <summary>
    /// The pull request detail: everything the list row compressed into glyphs,
    /// and every check answered per context, so the reviewer can see WHY the row is
    /// red. The description comes last.
    /// </summary>
    internal static string BuildPullRequestHtml(GitHubPullRequest pr)
    {
        var html = new StringBuilder();

        // The stats line is shown only when additions were loaded.
        if (pr.Additions != null)
        {
            html.Append(CultureInfo.InvariantCulture, $"<p style=\"color:#777\">{pr.ChangedFiles} {UiText.Pick("Dateien", "files")} ·<span style=\"color:#2e9e44\">+{pr.Additions}</span> <span style=\"color:#d13438\">−{pr.Deletions}</span></p>");
        }

        var reviews = pr.LatestOpinionatedReviews?.Nodes ?? new List<GitHubReview>();
        // A review request names either a user by login or a reviewer that has only a name;
        // requests with neither are dropped.
        var pending = (pr.ReviewRequests?.Nodes ?? new List<GitHubReviewRequest>())
            .Select(r => r.RequestedReviewer?.Login ?? r.RequestedReviewer?.Name)
            .Where(n => n != null)
            .ToList();
        if (reviews.Count > 0 || pending.Count > 0)
        {
            html.Append("<h3>Reviews</h3><ul>");
            foreach (var review in reviews)
            {
                var verdict = review.State switch
                {
                    "APPROVED" => UiText.Pick("✔ freigegeben", "✔ approved"),
                    "CHANGES_REQUESTED" => UiText.Pick("✖ Änderungen angefragt", "✖ changes requested"),
                    "DISMISSED" => UiText.Pick("verworfen", "dismissed"),
                    _ => UiText.Pick("kommentiert", "commented"),
                };
                html.Append(CultureInfo.InvariantCulture, $"<li><b>{Enc(review.Author?.Login)}</b>: {verdict}</li>");
            }

            foreach (var name in pending)
            {
                html.Append(CultureInfo.InvariantCulture, $"<li><b>{Enc(name)}</b>: {UiText.Pick("angefragt", "requested")}</li>");
            }

            html.Append("</ul>");
        }

        // The newest commit's checks, each with a link to where its log lives;
        // failures first.
        var checks = (pr.Checks?.Nodes.LastOrDefault()?.Commit?.StatusCheckRollup?.Contexts?.Nodes)
            ?? new List<GitHubCheck>();
        if (checks.Count > 0)
        {
            html.Append("<h3>Checks</h3><ul>");
            // OrderBy is stable: failures, then pending, then the rest, each group in the order
            // GitHub returned it.
            foreach (var check in checks.OrderBy(CheckOrder))
            {
                var name = check.Name ?? check.Context;
                var link = check.DetailsUrl ?? check.TargetUrl;
                var label = link == null ? Enc(name) : $"<a href=\"{Enc(link)}\">{Enc(name)}</a>";
                html.Append(CultureInfo.InvariantCulture, $"<li>{CheckSymbol(check)} {label}</li>");
            }
            html.Append("</ul>");
        }

        html.Append("<hr>");
        html.Append(string.IsNullOrWhiteSpace(pr.BodyHtml)
            ? UiText.Pick("<p><i>Keine Beschreibung.</i></p>", "<p><i>No description.</i></p>")
            : pr.BodyHtml);
        return html.ToString();
    }

    /// <summary>
    /// Sort key for checks, derived from the glyph so ordering and display cannot disagree.
    /// </summary>
    private static int CheckOrder(GitHubCheck check) => CheckSymbol(check) switch
    {
        "✖" => 0,
        "…" => 1,
        _ => 2,
    };

    /// <summary>A check (context or run) as a glyph — red / green / still running.</summary>
    private static string CheckSymbol(GitHubCheck check) => (check.Conclusion ?? check.State) switch
    {
        "FAILURE" or "ERROR" or "TIMED_OUT" or "STARTUP_FAILURE" or "ACTION_REQUIRED" => "✖",
        "SUCCESS" => "✔",
        "PENDING" or "EXPECTED" => "…",
        null => check.Status == "COMPLETED" ? "–" : "…",
        _ => "–",
    };

    /// <summary>
    /// A workflow run: its jobs (failed ones first, with the failed steps underneath),
    /// each a link to its log — the point of "CI failed" is reading the failure.
    /// </summary>
    internal static string BuildRunHtml(GitHubWorkflowRun run, IReadOnlyList<GitHubJob> jobs)
    {
        var html = new StringBuilder();
        // The commit section appears only when the run carries a commit message.
        if (!string.IsNullOrWhiteSpace(run.HeadCommit?.Message))
        {
            html.Append(CultureInfo.InvariantCulture, $"<h3>Commit {Esc(ShortSha(run.HeadSha))}</h3><pre style=\"white-space:pre-wrap\">{Esc(run.HeadCommit.Message)}</pre>");
        }

        html.Append("<h3>Jobs</h3>");
        // With no jobs the HTML ends after the "No jobs" note and no list is opened.
        if (jobs.Count == 0)
        {
            html.Append(UiText.Pick("<p><i>Keine Jobs.</i></p>", "<p><i>No jobs.</i></p>"));
            return html.ToString();
        }

        html.Append("<ul>");
        // Failed jobs move to the top; the rest keep their listed order.
        foreach (var job in jobs.OrderBy(j => IsFailure(j.Conclusion) ? 0 : 1))
        {
            var failed = IsFailure(job.Conclusion);
            var label = job.HtmlUrl == null ? Esc(job.Name) : $"<a href=\"{Esc(job.HtmlUrl)}\">{Esc(job.Name)}</a>";
            html.Append(CultureInfo.InvariantCulture, $"<li>{(failed ? "✖" : (job.Conclusion == "success" ? "✔" : "–"))} {label} <span style=\"color:#777\">{Esc(ConclusionText(job.Conclusion))}</span>");
            // Only failed steps are listed under a job, since those are where the log needs
            // reading.
            var steps = job.Steps.Where(s => IsFailure(s.Conclusion)).ToList();
            if (steps.Count > 0)
            {
                html.Append("<ul>");
                foreach (var step in steps)
                {
                    html.Append(CultureInfo.InvariantCulture, $"<li>{UiText.Pick("Schritt", "Step")} {step.Number}: <b>{Esc(step.Name)}</b></li>");
                }

                html.Append("</ul>");
            }

            html.Append("</li>");
        }

        html.Append("</ul>");
        return html.ToString();
    }

    // ------------------------------------------------------------------
    // WorkItem mapping
    // ------------------------------------------------------------------

    internal WorkItem ToWorkItem(GitHubPullRequest pr, string sourceId, IReadOnlyList<string> roles)
    {
        var id = PullRequestId(pr);
        var repository = pr.Repository?.NameWithOwner ?? string.Empty;
        var slash = repository.IndexOf('/', StringComparison.Ordinal);

        // Role badges come first, then at most one state badge; all badge texts also go into
        // SearchText so rows can be found by them.
        var badges = roles.Select(r => new Badge(r, BadgeKind.Info, "Quelle")).ToList();
        var state = StateBadge(pr);
        if (state != null)
        {
            badges.Add(state);
        }

        return new WorkItem(
            ProviderId,
            sourceId,
            id,
            $"{repository[(slash + 1)..]}#{pr.Number.ToString(CultureInfo.InvariantCulture)} {pr.Title}",
            pr.UpdatedAt ?? pr.CreatedAt ?? DateTimeOffset.MinValue,
            pr.Author?.Login,
            pr.Url,
            _readState.IsRead(id, pr.UpdatedAt),
            badges)
        {
            Updated = pr.UpdatedAt,
            Preview = string.Join(" · ", new[]
            {
                repository,
                pr.Author?.Login,
                ReviewText(pr.ReviewDecision),
                ChecksText(pr.ChecksState),
            }.Where(s => !string.IsNullOrWhiteSpace(s))),
            SourceName = repository,
            SearchText = string.Join(
                ' ',
                new[] { id, pr.Title, pr.Author?.Login }
                    .Concat(pr.Labels?.Nodes.Select(l => l.Name) ?? Array.Empty<string>())
                    .Concat(badges.Select(b => b.Text))
                    .Where(s => !string.IsNullOrWhiteSpace(s))),
        };
    }

    /// <summary>
    /// Run rows always get an Error-kind badge, in line with LoadRunsAsync keeping only failed
    /// runs.
    /// </summary>
    internal WorkItem ToWorkItem(GitHubWorkflowRun run, string sourceId)
    {
        var repository = run.Repository?.FullName ?? string.Empty;
        var id = RunId(repository, run.Id);
        // Falls back to the first line of the head commit message when the run has no display
        // title.
        var title = string.IsNullOrWhiteSpace(run.DisplayTitle)
            ? run.HeadCommit?.Message?.Split('\n')[0]
            : run.DisplayTitle;
        // The same timestamp serves as the row time and as the read-state key, so a newer update
        // of the run makes the row unread again.
        var updated = run.UpdatedAt ?? run.CreatedAt;

        return new WorkItem(
            ProviderId,
            sourceId,
            id,
            $"{run.Name} · {run.HeadBranch}: {title}",
            updated ?? DateTimeOffset.MinValue,
            run.TriggeringActor?.Login ?? run.Actor?.Login,
            run.HtmlUrl,
            _readState.IsRead(id, updated),
            new[] { new Badge(ConclusionText(run.Conclusion), BadgeKind.Error, "CI/CD") })
        {
            Updated = updated,
            Preview = string.Join(" · ", new[] { repository, run.Event, "#" + run.RunNumber.ToString(CultureInfo.InvariantCulture), ShortSha(run.HeadSha) }
                .Where(s => !string.IsNullOrWhiteSpace(s))),
            SourceName = repository,
            SearchText = string.Join(' ', new[] { repository, run.Name, run.HeadBranch, title, ConclusionText(run.Conclusion) }
                .Where(s => !string.IsNullOrWhiteSpace(s))),
        };
    }

    /// <summary>
    /// The one badge that says where a pull request stands: failed checks first,
    /// then conflicts, requested changes, draft, ready to merge and running checks.
    /// </summary>
    internal static Badge StateBadge(GitHubPullRequest pr)
    {
        if (pr.ChecksState is "FAILURE" or "ERROR")
        {
            return new Badge("CI ✗", BadgeKind.Error, UiText.Pick("Checks fehlgeschlagen", "Checks failed"));
        }

        if (pr.Mergeable == "CONFLICTING")
        {
            return new Badge(UiText.Pick("Konflikt", "Conflict"), BadgeKind.Warning, UiText.Pick("Merge-Konflikt mit dem Ziel-Branch", "Merge conflict with the target branch"));
        }

        if (pr.ReviewDecision == "CHANGES_REQUESTED")
        {
            return new Badge(UiText.Pick("Änderungen", "Changes"), BadgeKind.Warning, UiText.Pick("Änderungen angefragt", "Changes requested"));
        }

        if (pr.IsDraft)
        {
            return new Badge(UiText.Pick("Entwurf", "Draft"), BadgeKind.Info, UiText.Pick("Entwurf (draft)", "Draft"));
        }

        if (IsReadyToMerge(pr))
        {
            return new Badge(UiText.Pick("Bereit", "Ready"), BadgeKind.Success, UiText.Pick("Freigegeben, Checks grün, keine Konflikte", "Approved, checks green, no conflicts"));
        }

        return pr.ChecksState is "PENDING" or "EXPECTED"
            ? new Badge("CI …", BadgeKind.Info, UiText.Pick("Checks laufen", "Checks running"))
            : null;
    }

    /// <summary>
    /// <c>not draft + approved + checks green (or none) + not conflicting</c>.
    /// </summary>
    internal static bool IsReadyToMerge(GitHubPullRequest pr)
        => !pr.IsDraft
           && pr.ReviewDecision == "APPROVED"
           && pr.Mergeable != "CONFLICTING"
           && pr.ChecksState is null or "SUCCESS";

    /// <summary>
    /// Cancelled runs are not failures, so a cancelled run is neither listed nor shown with a
    /// failure glyph.
    /// </summary>
    internal static bool IsFailure(string conclusion)
        => conclusion is "failure" or "timed_out" or "startup_failure";

    private static string ReviewText(string decision) => decision switch
    {
        "APPROVED" => UiText.Pick("freigegeben", "approved"),
        "CHANGES_REQUESTED" => UiText.Pick("Änderungen angefragt", "changes requested"),
        "REVIEW_REQUIRED" => UiText.Pick("Review ausstehend", "review pending"),
        _ => null,
    };

    private static string ChecksText(string state) => state switch
    {
        "SUCCESS" => UiText.Pick("Checks grün", "checks green"),
        "FAILURE" or "ERROR" => UiText.Pick("Checks fehlgeschlagen", "checks failed"),
        "PENDING" or "EXPECTED" => UiText.Pick("Checks laufen", "checks running"),
        _ => null,
    };

    /// <summary>
    /// Unknown conclusions are shown as they come, and a missing one as "?".
    /// </summary>
    private static string ConclusionText(string conclusion) => conclusion switch
    {
        "failure" => UiText.Pick("Fehlgeschlagen", "Failed"),
        "timed_out" => "Timeout",
        "startup_failure" => UiText.Pick("Startfehler", "Startup failure"),
        "cancelled" => UiText.Pick("Abgebrochen", "Cancelled"),
        "success" => UiText.Pick("Erfolgreich", "Succeeded"),
        _ => conclusion ?? "?",
    };

    /// <summary>
    /// The id format "owner/repo#number" that TryParsePullRequestId reads back; it is also the
    /// read-state key.
    /// </summary>
    internal static string PullRequestId(GitHubPullRequest pr)
        => (pr.Repository?.NameWithOwner ?? string.Empty) + "#" + pr.Number.ToString(CultureInfo.InvariantCulture);

    internal static string RunId(string repository, long runId)
        => repository + RunsMarker + runId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: "octo/app#42" splits at the last '#' into "octo/app" and 42. NumberStyles.None
    /// rejects signs and spaces, a missing '#' parses null and fails, and the repository must
    /// contain a '/'.
    /// </summary>
    internal static bool TryParsePullRequestId(string id, out string repository, out int number)
    {
        var hash = id.LastIndexOf('#');
        repository = hash > 0 ? id[..hash] : string.Empty;
        return int.TryParse(hash > 0 ? id[(hash + 1)..] : null, NumberStyles.None, CultureInfo.InvariantCulture, out number)
               && repository.Contains('/', StringComparison.Ordinal);
    }

    /// <summary>
    /// Example: "octo/app/runs/123" splits at the last "/runs/" into "octo/app" and 123; the marker
    /// at index 0 or absent fails.
    /// </summary>
    internal static bool TryParseRunId(string id, out string repository, out long runId)
    {
        var at = id.LastIndexOf(RunsMarker, StringComparison.Ordinal);
        repository = at > 0 ? id[..at] : string.Empty;
        runId = 0;
        return at > 0
               && long.TryParse(id[(at + RunsMarker.Length)..], NumberStyles.None, CultureInfo.InvariantCulture, out runId);
    }

    private const string RunsMarker = "/runs/";

    /// <summary>
    /// Cuts a commit hash to its first seven characters; null and shorter strings are returned
    /// unchanged.
    /// </summary>
    private static string ShortSha(string sha)
        => sha == null || sha.Length < 7 ? sha : sha[..7];

    /// <summary>
    /// Null becomes an empty string, so HTML built from missing names never shows "null".
    /// </summary>
    internal static string Enc(string s) => System.Net.WebUtility.HtmlEncode(s ?? string.Empty);

    internal static string Esc(string s) => System.Net.WebUtility.HtmlEncode(s ?? string.Empty);
}
