/*
 * Turns GlitchTip issues into panel work items, builds a detail view from one issue plus its
 * latest event, and keeps read markers in a local store. Configure must run first: it creates the
 * client that every API call goes through, and it clears the per-panel result cache. QueryAsync
 * merges, sorts and caches each panel's items, so MarkAllAsReadAsync marks exactly what was last
 * returned. GetDetailAsync combines Fields with BuildHtml, and BuildHtml renders exceptions
 * through AppendException and ContextHtml. All read markers go through ReadKey, which ties them to
 * the configured installation and organization.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using Microsoft.Extensions.Logging;

namespace DevInbox.Providers.GlitchTip;

/// <summary>Reads exceptions from a GlitchTip installation.</summary>
public sealed class GlitchTipProvider : ISourceProvider, IReadStateSource
{
    public const string ProviderId = "glitchtip";

    /// <summary>
    /// Caps the stack frames rendered per exception; frames beyond this are only counted in a
    /// trailing "more" line.
    /// </summary>
    const int MaxFrames = 40;
    /// <summary>
    /// Caps the breadcrumbs rendered: the last this many in the event's order, shown reversed.
    /// </summary>
    const int MaxBreadcrumbs = 15;

    readonly IGlitchTipClientFactory _factory;
    readonly ICredentialStore _credentials;
    readonly GlitchTipReadStore _readState;
    readonly ILogger<GlitchTipProvider> _logger;
    /// <summary>
    /// Holds the items each panel got from its last QueryAsync, keyed by PanelId.
    /// MarkAllAsReadAsync reads it, and Configure clears it because the cached items belong to the
    /// old connection.
    /// </summary>
    readonly ConcurrentDictionary<string, IReadOnlyList<WorkItem>> _lastResults = new(StringComparer.Ordinal);

    /// <summary>
    /// Stays null until Configure receives options; ReadKey and Link then fall back to the bare
    /// issue id or no link.
    /// </summary>
    GlitchTipOptions? _options;
    /// <summary>
    /// Every API call goes through the Client property, which throws while this is null.
    /// </summary>
    IGlitchTipClient? _client;

    public GlitchTipProvider(IGlitchTipClientFactory factory, ICredentialStore credentials,
                             GlitchTipReadStore readState, ILogger<GlitchTipProvider> logger)
    {
        _factory = factory;
        _credentials = credentials;
        _readState = readState;
        _logger = logger;
    }

    public string Id => ProviderId;
    public string DisplayName => "GlitchTip";
    public ProviderKind Kind => ProviderKind.Ticket;
    public FilterSchema FilterSchema => FilterSchema.Ticket;
    public bool IsConfigured => _client is not null;

    public void Configure(GlitchTipOptions? options)
    {
        // Options equal to the current ones, by GlitchTipOptions' own equality, leave the client
        // and cache untouched.
        if (options == _options)
        {
            return;
        }

        _options = options;
        _lastResults.Clear();
        // The password is looked up through a callback keyed by the base URL, not read here; null
        // options drop the client, so IsConfigured turns false.
        _client = options is null ? null : _factory.Create(options, () => _credentials.GetPassword(GlitchTipOptions.CredentialKeyFor(options.BaseUrl)));
    }

    /// <summary>Token prüfen, ohne dass etwas konfiguriert sein muss.</summary>
    public Task<IReadOnlyList<GlitchTipOrganization>> TestConnectionAsync(GlitchTipOptions options, string? token, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Builds a separate client around the given token and never stores it, so this check does
        // not replace or need the configured connection.
        return _factory.Create(options, () => token).GetOrganizationsAsync(ct);
    }

    public Task<IReadOnlyList<GlitchTipProject>> GetProjectsAsync(CancellationToken ct) => Client.GetProjectsAsync(ct);

    public async Task<int> CountAsync(string address, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(address);

        // Counts what one list call returns with a limit of 100, not a separate server-side total.
        var issues = await Client.ListIssuesAsync(address, 100, ct).ConfigureAwait(false);
        return issues.Count;
    }

    public async Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);

        var found = new List<(GlitchTipIssue Issue, string SourceId)>();
        var errors = new List<SourceError>();

        // Each source is queried in turn with the panel's MaxItems as the limit.
        foreach (var query in source.Sources)
        {
            try
            {
                var issues = await Client.ListIssuesAsync(query.Address, source.MaxItems, ct).ConfigureAwait(false);
                found.AddRange(issues.Select(issue => (issue, query.Id)));
            }
            catch (GlitchTipException ex) when (source.Sources.Count > 1)
            {
                // The filter applies only with several sources: there a failing source becomes a
                // SourceError and the others still show. With a single source the exception
                // propagates to the caller.
                errors.Add(new SourceError(query.Id, query.Name, ex.Message));
            }
        }

        // An issue matched by two sources is kept once, with the SourceId of the first source that
        // returned it.
        var unique = found.DistinctBy(f => f.Issue.Id).ToList();
        // A missing project counts as one distinct value, so issues from project A plus one
        // without a project still turn on project badges.
        var severalProjects = unique.Select(f => f.Issue.Project?.Id).Distinct().Count() > 1;

        // The API orders by the search — on top of that the panel is newest
        // first as a whole, no matter how many projects flow in.
        var items = unique.Select(f => ToWorkItem(f.Issue, f.SourceId, severalProjects))
                          .OrderByDescending(i => i.Timestamp)
                          .Take(source.MaxItems)
                          .ToList();

        // Overwrites the previous result for this panel, even when some sources failed.
        _lastResults[source.PanelId] = items;
        _logger.LogInformation("GlitchTip panel returned {Count} items ({Errors} source errors)", items.Count, errors.Count);

        return new QueryResult(items, errors);
    }

    /// <summary>
    /// Detail view: complete issue plus latest event. Everything that makes a
    /// GlitchTip issue useful comes from the event's entries — without it you
    /// would land on the web page after all. Failure to load the event is not
    /// an error, there is just nothing to show.
    /// </summary>
    public async Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);

        // A null issue is reported as a GlitchTipException with status 404.
        var issue = await Client.GetIssueAsync(item.Id, ct).ConfigureAwait(false)
                    ?? throw new GlitchTipException(UiText.Pick("Das Issue existiert nicht mehr.", "The issue no longer exists."), 404);

        GlitchTipEvent? latest = null;
        try
        {
            // The event only enriches the view; on failure latest stays null and BuildHtml falls
            // back to the title and a notice.
            latest = await Client.GetLatestEventAsync(item.Id, ct).ConfigureAwait(false);
        }
        catch (GlitchTipException ex)
        {
            _logger.LogWarning("Latest GlitchTip event could not be loaded: {Status}", ex.StatusCode);
        }

        var html = BuildHtml(issue, latest);
        // Keeps the project badge only if the listed item had one, recognised by its tooltip.
        // IsRead is copied from the item, not re-read from the store.
        var refreshed = ToWorkItem(issue, item.SourceId, item.Badges.Any(b => b.Tooltip == ProjectTooltip)) with { IsRead = item.IsRead };
        return new ItemDetail(refreshed, Fields(issue, latest), html, HtmlText.ToPlainText(html));
    }

    public async Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct)
    {
        try
        {
            await Client.GetProjectsAsync(ct).ConfigureAwait(false);
            return ProviderHealth.Ok;
        }
        catch (Exception ex) when (ex is GlitchTipException or GlitchTipAuthenticationException or InvalidOperationException)
        {
            return new ProviderHealth(HealthStatus.Error, ex.Message);
        }
    }

    public Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Only the local store changes; nothing is sent to GlitchTip.
        _readState.SetRead([ReadKey(item.Id)], read);
        return Task.CompletedTask;
    }

    public Task MarkAllAsReadAsync(PanelSource source, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);

        // A panel that has not been queried since the last Configure has no cached list, so
        // nothing is marked.
        _readState.SetRead((_lastResults.GetValueOrDefault(source.PanelId) ?? []).Select(i => ReadKey(i.Id)), true);
        return Task.CompletedTask;
    }

    IGlitchTipClient Client => _client ?? throw new InvalidOperationException("GlitchTip connection not configured.");

    /// <summary>Read markers are tied to installation and organization, not just the issue number.</summary>
    internal string ReadKey(string issueId) => _options is null ? issueId : $"{_options.BaseUrl.Authority}{_options.BaseUrl.AbsolutePath}{_options.Organization}#{issueId}";

    /// <summary>
    /// Serves as the marker GetDetailAsync uses to recognise the project badge, so it must match
    /// the tooltip set in ToWorkItem.
    /// </summary>
    static string ProjectTooltip => UiText.Pick("Projekt", "Project");

    internal WorkItem ToWorkItem(GlitchTipIssue issue, string sourceId, bool projectBadge)
    {
        var badges = new List<Badge>();
        if (projectBadge && issue.Project?.Name is { Length: > 0 } name)
        {
            badges.Add(new Badge(name, BadgeKind.Neutral, ProjectTooltip));
        }
        if (LevelBadge(issue.Level) is { } level)
        {
            badges.Add(level);
        }
        if (StatusBadge(issue.Status) is { } status)
        {
            badges.Add(status);
        }
        // The label is abbreviated by ShortCount, while the tooltip carries the full event and
        // user counts in culture formatting.
        badges.Add(new Badge("×" + ShortCount(issue.Count), BadgeKind.Neutral,
                             UiText.Pick($"{issue.Count.ToString("N0", CultureInfo.CurrentCulture)} Ereignisse, {issue.UserCount.ToString("N0", CultureInfo.CurrentCulture)} Benutzer",
                                         $"{issue.Count.ToString("N0", CultureInfo.CurrentCulture)} events, {issue.UserCount.ToString("N0", CultureInfo.CurrentCulture)} users")));

        var title = Title(issue);
        // Falls back from LastSeen to FirstSeen to MinValue, so undated issues sort to the end of
        // a newest-first panel.
        return new WorkItem(ProviderId, sourceId, issue.Id, title, issue.LastSeen ?? issue.FirstSeen ?? DateTimeOffset.MinValue, null,
                            Link(issue), _readState.IsRead(ReadKey(issue.Id)), badges)
        {
            // Blank parts are dropped before joining, so no empty " · " segments appear.
            Preview = string.Join(" · ", new[] { issue.ShortId, issue.Project?.Name, issue.Culprit }.Where(s => !string.IsNullOrWhiteSpace(s))),
            SourceName = issue.Project?.Name,
            SearchText = string.Join(' ', new[] { issue.ShortId, title, issue.Culprit, issue.Project?.Name, issue.Project?.Slug, issue.Level, issue.Metadata?.Filename, issue.Metadata?.Function }
                                               .Where(s => !string.IsNullOrWhiteSpace(s))),
        };
    }

    /// <summary>
    /// Falls back to "Type: Value" from the metadata, for example "KeyError: x", then to the
    /// culprit, then to the issue id.
    /// </summary>
    internal static string Title(GlitchTipIssue issue)
        => !string.IsNullOrWhiteSpace(issue.Title)
            ? issue.Title.Trim()
            : issue.Metadata?.Type is { Length: > 0 } type ? type + ": " + issue.Metadata.Value : issue.Culprit ?? issue.Id;

    /// <summary>
    /// The permalink is used only when it is an absolute https URL; otherwise the link is built
    /// from the options, or is null if there are none.
    /// </summary>
    string? Link(GlitchTipIssue issue)
        => Uri.TryCreate(issue.Permalink, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri.ToString()
            : _options?.IssueUrl(issue.Id).ToString();

    /// <summary>
    /// "error" and any unknown level yield no badge; LevelText still names them for the detail
    /// fields.
    /// </summary>
    internal static Badge? LevelBadge(string? level) => level?.ToLowerInvariant() switch
    {
        "fatal" => new Badge("Fatal", BadgeKind.Error, "Level: fatal"),
        "warning" => new Badge(UiText.Pick("Warnung", "Warning"), BadgeKind.Warning, "Level: warning"),
        "info" => new Badge("Info", BadgeKind.Info, "Level: info"),
        "debug" => new Badge("Debug", BadgeKind.Neutral, "Level: debug"),
        _ => null,
    };

    /// <summary>
    /// Only resolved and ignored get a badge; unresolved and unknown statuses yield none.
    /// </summary>
    internal static Badge? StatusBadge(string? status) => status?.ToLowerInvariant() switch
    {
        "resolved" => new Badge(UiText.Pick("Erledigt", "Resolved"), BadgeKind.Info, UiText.Pick("Als erledigt markiert", "Marked as resolved")),
        "ignored" => new Badge(UiText.Pick("Ignoriert", "Ignored"), BadgeKind.Neutral, UiText.Pick("Wird ignoriert", "Ignored")),
        _ => null,
    };

    static string LevelText(string? level) => level?.ToLowerInvariant() switch
    {
        "fatal" => "Fatal",
        "error" => UiText.Pick("Fehler", "Error"),
        "warning" => UiText.Pick("Warnung", "Warning"),
        "info" => "Info",
        "debug" => "Debug",
        _ => level ?? string.Empty,
    };

    static string StatusText(string? status) => status?.ToLowerInvariant() switch
    {
        "unresolved" => UiText.Pick("Offen", "Unresolved"),
        "resolved" => UiText.Pick("Erledigt", "Resolved"),
        "ignored" => UiText.Pick("Ignoriert", "Ignored"),
        _ => status ?? string.Empty,
    };

    /// <summary>
    /// For example, 999 gives "999", 1_500 gives "1.5k", 12_345 gives "12k" (no decimal from 10_000
    /// up), and 1_200_000 gives "1.2M".
    /// </summary>
    internal static string ShortCount(long count) => count switch
    {
        >= 1_000_000 => (count / 1_000_000d).ToString("0.#", CultureInfo.InvariantCulture) + "M",
        >= 10_000 => (count / 1_000d).ToString("0", CultureInfo.InvariantCulture) + "k",
        >= 1_000 => (count / 1_000d).ToString("0.#", CultureInfo.InvariantCulture) + "k",
        _ => count.ToString(CultureInfo.InvariantCulture),
    };

    static List<DetailField> Fields(GlitchTipIssue issue, GlitchTipEvent? latest)
    {
        var fields = new List<DetailField>();
        // Skips null or blank values, so an unknown empty level or missing culprit adds no row.
        void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                fields.Add(new DetailField(key, value));
            }
        }

        Add("Key", issue.ShortId);
        Add("Project", issue.Project?.Name);
        Add("Status", StatusText(issue.Status));
        Add("Level", LevelText(issue.Level));
        Add("Events", issue.Count.ToString("N0", CultureInfo.CurrentCulture));
        Add("Users", issue.UserCount.ToString("N0", CultureInfo.CurrentCulture));
        Add("Culprit", issue.Culprit);
        Add("Environment", latest?.Tag("environment"));
        Add("Release", latest?.Tag("release"));
        // Dates are added separately through DetailField.ForDate, and only when present.
        if (issue.FirstSeen is { } first)
        {
            fields.Add(DetailField.ForDate("FirstSeen", first));
        }
        if (issue.LastSeen is { } last)
        {
            fields.Add(DetailField.ForDate("LastSeen", last));
        }
        return fields;
    }

    /// <summary>
    /// Every piece of issue or event text passes through this before going into the HTML; null
    /// becomes empty.
    /// </summary>
    static string E(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    internal static string BuildHtml(GlitchTipIssue issue, GlitchTipEvent? latest)
    {
        var sb = new StringBuilder();
        if (latest is null)
        {
            sb.Append(CultureInfo.InvariantCulture, $"<h3>{E(Title(issue))}</h3>");
            sb.Append(UiText.Pick("<p><i>Kein Ereignis verfügbar.</i></p>", "<p><i>No event available.</i></p>"));
            return sb.ToString();
        }

        if (latest.DateCreated is { } created)
        {
            sb.Append(CultureInfo.InvariantCulture, $"<p style=\"color:#777\">{UiText.Pick("Letztes Ereignis", "Latest event")}: {E(created.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))}</p>");
        }

        // Exception values from all exception entries are flattened into one list, preserving
        // entry order.
        var exceptions = latest.Entries.Where(e => e.Type == "exception")
                         .Select(e => e.DataAs<GlitchTipExceptionData>())
                         .OfType<GlitchTipExceptionData>()
                         .SelectMany(d => d.Values)
                         .ToList();
        // Walks from the last value to the first; the last is shown first without a prefix, and
        // each earlier one is labelled as a cause. With three values, index 2 is the headline and
        // indexes 1 and 0 follow as causes.
        for (var i = exceptions.Count - 1; i >= 0; i--)
        {
            AppendException(sb, exceptions[i], i < exceptions.Count - 1);
        }

        // Events without exceptions fall back to the first non-blank formatted or raw message
        // entry, then to the event's own message.
        if (exceptions.Count == 0)
        {
            var message = latest.Entries.Where(e => e.Type == "message")
                                .Select(e => e.DataAs<GlitchTipMessageData>())
                                .OfType<GlitchTipMessageData>()
                                .Select(m => m.Formatted ?? m.Message)
                                .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m))
                          ?? latest.Message;
            sb.Append(CultureInfo.InvariantCulture, $"<h3>{E(latest.Title ?? Title(issue))}</h3>");
            if (!string.IsNullOrWhiteSpace(message))
            {
                sb.Append(CultureInfo.InvariantCulture, $"<pre style=\"white-space:pre-wrap\">{E(message)}</pre>");
            }
        }

        // A request section appears only when the first request entry has a non-empty URL.
        if (latest.Entries.Where(e => e.Type == "request").Select(e => e.DataAs<GlitchTipRequestData>()).OfType<GlitchTipRequestData>().FirstOrDefault() is { Url.Length: > 0 } request)
        {
            sb.Append(CultureInfo.InvariantCulture, $"<h3>Request</h3><p><code>{E(request.Method)} {E(request.Url)}</code></p>");
        }

        if (latest.TagPairs().ToList() is { Count: > 0 } tags)
        {
            sb.Append("<h3>Tags</h3><table>");
            foreach (var (key, value) in tags)
            {
                sb.Append(CultureInfo.InvariantCulture, $"<tr><td style=\"color:#777;padding-right:12px\">{E(key)}</td><td>{E(value)}</td></tr>");
            }
            sb.Append("</table>");
        }

        // TakeLast followed by Reverse shows the final 15 breadcrumbs with the last one at the
        // top.
        if (latest.Entries.Where(e => e.Type == "breadcrumbs").Select(e => e.DataAs<GlitchTipBreadcrumbData>()).OfType<GlitchTipBreadcrumbData>()
                  .SelectMany(d => d.Values).TakeLast(MaxBreadcrumbs).Reverse().ToList() is { Count: > 0 } breadcrumbs)
        {
            sb.Append(CultureInfo.InvariantCulture, $"<details><summary><b>Breadcrumbs</b> ({breadcrumbs.Count})</summary><table>");
            foreach (var b in breadcrumbs)
            {
                // Breadcrumbs without a timestamp get an empty time cell.
                var time = b.Timestamp?.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                sb.Append(CultureInfo.InvariantCulture, $"<tr><td style=\"color:#777;padding-right:8px\">{E(time)}</td><td style=\"padding-right:8px\">{E(b.Category)}</td><td>{E(b.Message)}</td></tr>");
            }
            sb.Append("</table></details>");
        }

        return sb.ToString();
    }

    static void AppendException(StringBuilder sb, GlitchTipExceptionValue exception, bool isCause)
    {
        // A blank value leaves just the exception type as the headline.
        var headline = string.IsNullOrWhiteSpace(exception.Value) ? exception.Type : $"{exception.Type}: {exception.Value}";
        sb.Append(CultureInfo.InvariantCulture, $"<h3>{(isCause ? UiText.Pick("Ursache: ", "Caused by: ") : string.Empty)}{E(headline)}</h3>");

        // An exception without frames renders only its headline.
        var frames = exception.Stacktrace?.Frames ?? [];
        if (frames.Count == 0)
        {
            return;
        }

        // GlitchTip liefert die Frames in Aufrufreihenfolge — auf die Panic
        // bezogen sind das die alten Frames oben. Die Panic steht unten und
        // ist das Einzige, was bei einem Absturz zählt.
        sb.Append("<ol style=\"padding-left:20px;font-family:Consolas,monospace;font-size:12px\">");
        var shown = Enumerable.Reverse(frames).Take(MaxFrames).ToList();
        // Only the first frame that has source context and is not marked as library code gets a
        // code snippet. Frames with unknown InApp count as app frames here.
        var contextIsShown = false;
        foreach (var frame in shown)
        {
            var location = (frame.Filename ?? frame.AbsPath ?? frame.Module ?? "?")
                         + (frame.LineNo is { } line ? ":" + line.ToString(CultureInfo.InvariantCulture) : string.Empty);
            var function = string.IsNullOrWhiteSpace(frame.Function) ? string.Empty : $" in <b>{E(frame.Function)}</b>";
            // Greys a frame only when InApp is explicitly false; a null InApp renders normally.
            var style = frame.InApp == false ? " style=\"color:#888\"" : string.Empty;
            sb.Append(CultureInfo.InvariantCulture, $"<li{style}>{E(location)}{function}");
            if (!contextIsShown && frame.InApp != false && ContextHtml(frame) is { } context)
            {
                sb.Append(context);
                contextIsShown = true;
            }
            sb.Append("</li>");
        }
        sb.Append("</ol>");

        // For example, 55 frames render 40 and end with "… more: 15".
        if (frames.Count > MaxFrames)
        {
            sb.Append(CultureInfo.InvariantCulture, $"<p style=\"color:#777\">… {UiText.Pick("weitere", "more")}: {(frames.Count - MaxFrames).ToString(CultureInfo.InvariantCulture)}</p>");
        }
    }

    /// <summary>The pre-rendered [line, code] pairs have no HTML of their own — rendering them client-side is the whole point.</summary>
    static string? ContextHtml(GlitchTipFrame frame)
    {
        // A missing or empty context list yields null, so the caller moves on to the next frame.
        if (frame.Context is not { Count: > 0 } context)
        {
            return null;
        }

        var sb = new StringBuilder("<pre style=\"background:rgba(127,127,127,.12);padding:4px 6px;margin:4px 0;white-space:pre-wrap\">");
        foreach (var pair in context)
        {
            // Skips entries that are not a two-element array starting with an int line number.
            if (pair.ValueKind != System.Text.Json.JsonValueKind.Array || pair.GetArrayLength() != 2 || !pair[0].TryGetInt32(out var line))
            {
                continue;
            }

            // A non-string code element is rendered as an empty line of code.
            var code = pair[1].ValueKind == System.Text.Json.JsonValueKind.String ? pair[1].GetString() : string.Empty;
            // The line number is right-aligned in five characters so the code column lines up.
            var text = $"{line.ToString(CultureInfo.InvariantCulture),5}  {E(code)}";
            // Bolds the line that matches the frame's own line number.
            sb.Append(line == frame.LineNo ? "<b>" + text + "</b>" : text).Append('\n');
        }

        return sb.Append("</pre>").ToString();
    }
}
