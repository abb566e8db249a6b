/*
 * Wires GitHub into the shell. Register binds defaults from the DevInbox:GitHub configuration
 * section and adds the dialogs and the module; outside demo mode it also adds a named HTTP client
 * with retries and the provider, read store and connector singletons. Saved connections live in
 * the GitHubConnections settings section. BuildPanels turns the panels of each configured
 * connection into panel definitions, and SyncAccounts configures one GitHubProvider per configured
 * connection id. GitHubConnector serves the connection dialogs by testing a host and token,
 * counting through a synced account, or reading a token from the gh tool. ToGitHubOptions is the
 * shared step that clamps defaults into provider options.
 */
namespace DevInbox.Shell.Modules;

using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Providers.GitHub;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Options;
using Polly;
using System.Net.Http;

public static class GitHubSettingsExtensions
{
    public static List<GitHubSettings> GitHubConnections(this UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.Section<List<GitHubSettings>>("GitHubConnections");
    }

    /// <summary>
    /// Returns the first connection that owns a panel with this id, or null when none does.
    /// </summary>
    public static GitHubSettings? GitHubConnectionOf(this UserSettings settings, string panelId)
    {
        return settings.GitHubConnections()
            .Find(g => g.Panels.Exists(p => p.Id == panelId));
    }
}

internal sealed class GitHubConnector : IGitHubConnector
{
    /// <summary>
    /// Used only by TestAsync, which passes it complete options on each call, so testing does not
    /// depend on any synced account.
    /// </summary>
    private readonly GitHubProvider _tester;
    private readonly IAccountProviders _accounts;
    private readonly IOptions<GitHubDefaults> _options;

    public GitHubConnector(GitHubProvider tester, IAccountProviders accounts, IOptions<GitHubDefaults> options)
    {
        _tester = tester;
        _accounts = accounts;
        _options = options;
    }

    public Task<GitHubConnectionInfo> TestAsync(string host, string token, CancellationToken ct)
    {
        // A host that NormalizeHost cannot turn into a value is rejected here, so the tester never
        // receives the raw input.
        var normalized = GitHubOptions.NormalizeHost(host) ?? throw new ArgumentException("Invalid GitHub host.");
        return _tester.TestConnectionAsync(GitHubModule.ToGitHubOptions(normalized, _options.Value), token, ct);
    }

    public Task<int> CountAsync(string connectionId, string address, CancellationToken ct)
    {
        // Looks up the provider that SyncAccounts registered under this connection id; if the
        // lookup yields nothing or a provider of another type, the call throws instead of
        // returning a count.
        var provider = _accounts.Find("github", connectionId) as GitHubProvider
            ?? throw new InvalidOperationException("The GitHub connection is not configured.");
        return provider.CountAsync(address, ct);
    }

    public async Task<string?> TokenFromGitHubCliAsync(string host, CancellationToken ct)
    {
        // Runs gh auth token for the normalized host, or for github.com when the host cannot be
        // normalized. ArgumentList passes the host as a single argument with no manual quoting.
        var startInfo = new System.Diagnostics.ProcessStartInfo("gh")
        {
            ArgumentList = { "auth", "token", "--hostname", GitHubOptions.NormalizeHost(host) ?? "github.com" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        try
        {
            using var process = System.Diagnostics.Process.Start(startInfo);
            // If no process was started, there is no token.
            if (process == null) { return null; }
            // Combines the caller's token with a 15-second limit so a gh that never finishes
            // cannot hang the caller. Either cancellation surfaces as OperationCanceledException,
            // which is not caught here.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // Stdout is read to the end before waiting for exit, so a full output pipe cannot
            // stall the child process.
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token).ConfigureAwait(false);
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            var token = output.Trim();
            // The output counts only on exit code 0, and only if the trimmed text is non-empty and
            // has no space, so a printed message gives null instead of a token.
            return process.ExitCode == 0 && token.Length > 0 && !token.Contains(' ', StringComparison.Ordinal) ? token : null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Process.Start throws Win32Exception when gh cannot be found or started, and that is
            // reported as no token.
            return null;
        }
    }
}

/// <summary>
/// The overrides below give ConnectionModule the connection list, credential key, new-panel
/// defaults and dialogs for GitHub.
/// </summary>
public sealed class GitHubModule : ConnectionModule<GitHubSettings, GitHubPanelSettings>
{
    private readonly IGitHubDialogs _dialogs;

    public const string Glyph = "\uE943";

    private readonly GitHubDefaults _defaults;

    public GitHubModule(IGitHubDialogs dialogs, IOptions<GitHubDefaults> options)
    {
        _dialogs = dialogs;
        _defaults = options.Value;
    }

    public override string Id => "github";

    public static void Register(IServiceCollection services, ModuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        services.Configure<GitHubDefaults>(context.Configuration.GetSection("DevInbox:GitHub"));
        services.AddSingleton<IGitHubDialogs, GitHubDialogs>();
        services.AddSingleton<ISourceModule, GitHubModule>();
        // Demo mode stops here, so no HTTP client, provider, read store or connector is
        // registered; BuildPanels likewise yields no panels in demo.
        if (context.IsDemo) { return; }

        // Redirects are off, the system proxy is used with default credentials, and pooled
        // connections are recycled after 10 minutes. Retries happen at most twice, with delays
        // near 1 s and then 2 s plus jitter, and only after HttpRequestException, a 5xx status or
        // 408.
        services.AddHttpClient("DevInbox.GitHub", client =>
            {
                // The client-wide timeout is disabled, so a request is limited only by
                // cancellation from its caller.
                client.Timeout = Timeout.InfiniteTimeSpan;
                client.DefaultRequestHeaders.UserAgent.ParseAdd(ModuleHttp.UserAgent);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.SocketsHttpHandler
            {
                UseProxy = true,
                DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials,
                AutomaticDecompression = System.Net.DecompressionMethods.All,
                AllowAutoRedirect = false,
                PooledConnectionLifetime = TimeSpan.FromMinutes(10)
            })
            .AddResilienceHandler("github", builder => builder.AddRetry(new HttpRetryStrategyOptions
            {
                MaxRetryAttempts = 2,
                Delay = TimeSpan.FromSeconds(1),
                BackoffType = Polly.DelayBackoffType.Exponential,
                UseJitter = true,
                ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception is HttpRequestException
                    || args.Outcome.Result is { StatusCode: >= System.Net.HttpStatusCode.InternalServerError or System.Net.HttpStatusCode.RequestTimeout })
            }));
        // These singletons exist only outside demo mode, so code that resolves them must not run
        // in demo.
        services.AddSingleton<IGitHubClientFactory, GitHubClientFactory>();
        services.AddSingleton(sp => new GitHubReadStore(sp.GetRequiredService<IStateStore>(), 5000));
        services.AddSingleton<GitHubProvider>();
        services.AddSingleton<IGitHubConnector, GitHubConnector>();
    }

    /// <summary>
    /// Expects a host that is already normalized. The timeout is at least 5 s and the run lookback
    /// is clamped to 1 to 90 days; for example, TimeoutSeconds 0 gives 5 s and RunLookbackDays 120
    /// gives 90 days.
    /// </summary>
    public static GitHubOptions ToGitHubOptions(string host, GitHubDefaults defaults)
    {
        ArgumentNullException.ThrowIfNull(defaults);
        return new GitHubOptions
        {
            Host = host,
            Timeout = TimeSpan.FromSeconds(Math.Max(5, defaults.TimeoutSeconds)),
            RunLookback = TimeSpan.FromDays(Math.Clamp(defaults.RunLookbackDays, 1, 90))
        };
    }

    /// <summary>
    /// Returns nothing in demo mode. Otherwise it yields one definition per panel of each
    /// configured connection and skips panels whose Sources() is empty. Refresh is at least 1
    /// minute and MaxItems is clamped to 10 to 1000, so a saved refresh of 0 becomes 1 minute and
    /// 5000 items become 1000.
    /// </summary>
    public override IEnumerable<PanelDefinition> BuildPanels(UserSettings settings, bool demo)
    {
        return settings.GitHubConnections()
            .Where(c => !demo && c.IsConfigured)
            .SelectMany(connection => connection.Panels, (connection, panel) => (connection, panel))
            .Select(a => (a.connection, a.panel, sources: a.panel.Sources()))
            .Where(a => a.sources.Count > 0)
            .Select(a => new PanelDefinition(a.panel.Id, a.panel.Name, ProviderKind.Ticket, "github", a.sources,
                TimeSpan.FromMinutes(Math.Max(1, a.panel.RefreshMinutes)),
                Math.Clamp(a.panel.MaxItems, 10, 1000), a.panel.FlashTaskbar, a.panel.Notifications, FeedDisplay.FeedText)
            {
                // The connection id here matches the key under which SyncAccounts registers that
                // connection's provider.
                AccountId = a.connection.Id,
                Glyph = Glyph,
                CanEditConnection = true
            });
    }

    public override void SyncAccounts(UserSettings settings, AccountProviders accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        // Providers are keyed by connection id under "github". The first callback configures a
        // provider from the connection's normalized host and the current defaults; the second
        // configures it with null.
        accounts.Sync<GitHubProvider, GitHubSettings>(
            "github",
            settings.GitHubConnections().Where(c => c.IsConfigured),
            c => c.Id,
            (provider, c) => provider.Configure(ToGitHubOptions(GitHubOptions.NormalizeHost(c.Host)!, _defaults)),
            provider => provider.Configure(null));
    }

    public override DataSourceChoice DataSource(UserSettings settings) => ConnectionChoice(
        settings,
        Glyph,
        L.T("DataSource_GitHub"),
        L.T("DataSource_GitHubHint"),
        c => c.DisplayName,
        c => L.F("DataSource_GitHubExistingHint", PanelNames(c)),
        new DataSourceAccount(null, L.T("DataSource_JiraNew"), L.T("DataSource_GitHubNewHint")),
        L.T("DataSource_JiraAccountLabel"));

    protected override List<GitHubSettings> Connections(UserSettings settings) => settings.GitHubConnections();

    protected override string CredentialKeyOf(GitHubSettings connection) => connection.CredentialKey;

    /// <summary>
    /// A new panel starts as a review-requested panel named after that type, with refresh and item
    /// count taken from the configured defaults, which BuildPanels later clamps.
    /// </summary>
    protected override GitHubPanelSettings NewPanel() => new()
    {
        Type = GitHubPanelType.ReviewRequested,
        Name = GitHubPanelDialogViewModel.TypeName(GitHubPanelType.ReviewRequested),
        RefreshMinutes = _defaults.DefaultRefreshMinutes,
        MaxItems = _defaults.DefaultMaxItems
    };

    protected override bool EditConnectionDialog(GitHubSettings connection) =>
        _dialogs.EditConnection(connection);

    /// <summary>
    /// The panel dialog receives only the connection id, not the whole connection.
    /// </summary>
    protected override bool EditPanelDialog(GitHubPanelSettings panel, GitHubSettings connection, bool isNew) =>
        _dialogs.EditPanel(panel, connection.Id, isNew);
}
