/*
 * Registers the GlitchTip services and turns each configured GlitchTip connection into panels and
 * account providers. Register always adds the module and its dialogs, but the HTTP client, read
 * store, provider and connector are added only outside demo mode. BuildPanels makes one panel
 * definition for each panel of each configured connection, and SyncAccounts points one
 * GlitchTipProvider at each configured connection. Adding, editing and choosing connections runs
 * through the ConnectionModule hooks at the end of the class, which hand the dialog work to
 * IGlitchTipDialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DevInbox.Core.Abstractions;
using DevInbox.Providers.GlitchTip;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Polly;

namespace DevInbox.Shell.Modules;

/// <summary>GlitchTip: every configured instance is its own connection with its own panels.</summary>
public sealed class GlitchTipModule : ConnectionModule<GlitchTipSettings, GlitchTipPanelSettings>
{
    /// <summary>
    /// The same glyph is used on every GlitchTip panel and on the data-source choice.
    /// </summary>
    public const string Glyph = "\uEBE8";

    private readonly IGlitchTipDialogs _dialogs;
    /// <summary>
    /// Read once from the options at construction; NewPanel and SyncAccounts both take their
    /// defaults from this snapshot.
    /// </summary>
    private readonly GlitchTipDefaults _defaults;

    public GlitchTipModule(IGlitchTipDialogs dialogs, Microsoft.Extensions.Options.IOptions<GlitchTipDefaults> options)
    {
        _dialogs = dialogs;
        _defaults = options.Value;
    }

    public override string Id => "glitchtip";

    public static void Register(IServiceCollection services, ModuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        services.Configure<GlitchTipDefaults>(context.Configuration.GetSection("DevInbox:GlitchTip"));
        services.AddSingleton<IGlitchTipDialogs, GlitchTipDialogs>();
        services.AddSingleton<ISourceModule, GlitchTipModule>();

        if (context.IsDemo)
        {
            return;
        }

        // The HttpClient's own timeout is switched off, so the client never cancels a request or
        // its retries by itself.
        services.AddHttpClient("DevInbox.GlitchTip", client =>
            {
                client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                client.DefaultRequestHeaders.UserAgent.ParseAdd(ModuleHttp.UserAgent);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                UseProxy = true,
                DefaultProxyCredentials = CredentialCache.DefaultCredentials,
                AutomaticDecompression = DecompressionMethods.All,
                AllowAutoRedirect = false,
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            })
            .AddResilienceHandler("glitchtip", builder =>
            {
                // Two retries means at most three attempts. A retry happens only on
                // HttpRequestException, a 5xx status or 408, so a 401 or 404 fails at once. The
                // exponential backoff starts at 1 s, so the waits are about 1 s and then 2 s
                // before jitter.
                builder.AddRetry(new Microsoft.Extensions.Http.Resilience.HttpRetryStrategyOptions
                {
                    MaxRetryAttempts = 2,
                    Delay = TimeSpan.FromSeconds(1),
                    BackoffType = DelayBackoffType.Exponential,
                    UseJitter = true,
                    ShouldHandle = args => ValueTask.FromResult(args.Outcome.Exception is HttpRequestException
                        || args.Outcome.Result is { StatusCode: >= HttpStatusCode.InternalServerError or HttpStatusCode.RequestTimeout }),
                });
            });

        services.AddSingleton<IGlitchTipClientFactory, GlitchTipClientFactory>();
        services.AddSingleton(static sp => new GlitchTipReadStore(sp.GetRequiredService<IStateStore>(), 5000));
        services.AddSingleton<GlitchTipProvider>();
        services.AddSingleton<IGlitchTipConnector, GlitchTipConnector>();
    }

    /// <summary>
    /// baseUrl is passed through unchecked, and the organization is trimmed. The timeout has a
    /// floor of 5 seconds: TimeoutSeconds 0 or -3 gives 5 s, and 30 gives 30 s.
    /// </summary>
    public static GlitchTipOptions ToGlitchTipOptions(Uri baseUrl, string organization, GlitchTipDefaults defaults)
    {
        ArgumentNullException.ThrowIfNull(organization);
        ArgumentNullException.ThrowIfNull(defaults);

        return new GlitchTipOptions
        {
            BaseUrl = baseUrl,
            Organization = organization.Trim(),
            Timeout = TimeSpan.FromSeconds(Math.Max(5, defaults.TimeoutSeconds)),
        };
    }

    /// <summary>
    /// In demo mode the filter rejects every connection, so no GlitchTip panels are built at all.
    /// </summary>
    public override IEnumerable<PanelDefinition> BuildPanels(UserSettings settings, bool demo)
    {
        return settings.GlitchTipConnections()
            .Where(c => !demo && c.IsConfigured)
            .SelectMany(connection => connection.Panels, (connection, panel) => new PanelDefinition(
                panel.Id,
                panel.Name,
                DevInbox.Core.Models.ProviderKind.Ticket,
                ProviderId: "glitchtip",
                panel.Sources(),
                TimeSpan.FromMinutes(Math.Max(1, panel.RefreshMinutes)),
                Math.Clamp(panel.MaxItems, 10, 1000),
                panel.FlashTaskbar,
                panel.Notifications,
                FeedDisplay: FeedDisplay.FeedText)
            {
                // Ties the panel back to its connection so that connection edits can find it.
                AccountId = connection.Id,
                Glyph = Glyph,
                CanEditConnection = true,
            });
    }

    /// <summary>
    /// Providers are keyed by connection id. If a connection's BaseUrl fails TryParseUrl, its
    /// provider gets Configure(null), the same call the final callback makes.
    /// </summary>
    public override void SyncAccounts(UserSettings settings, AccountProviders accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);

        accounts.Sync<GlitchTipProvider, GlitchTipSettings>(
            "glitchtip",
            settings.GlitchTipConnections().Where(c => c.IsConfigured),
            c => c.Id,
            (p, c) => p.Configure(GlitchTipOptions.TryParseUrl(c.BaseUrl, out var baseUrl, out _)
                ? ToGlitchTipOptions(baseUrl, c.Organization, _defaults)
                : null),
            p => p.Configure(null));
    }

    /// <summary>
    /// Existing connections are listed by display name, with a hint that names their panels. A
    /// further entry with a null id offers to create a new connection.
    /// </summary>
    public override DataSourceChoice DataSource(UserSettings settings) => ConnectionChoice(
        settings,
        Glyph,
        Infrastructure.L.T("DataSource_GlitchTip"),
        Infrastructure.L.T("DataSource_GlitchTipHint"),
        c => c.DisplayName,
        c => Infrastructure.L.F("DataSource_GlitchTipExistingHint", PanelNames(c)),
        new DataSourceAccount(null, Infrastructure.L.T("DataSource_JiraNew"), Infrastructure.L.T("DataSource_GlitchTipNewHint")),
        Infrastructure.L.T("DataSource_JiraAccountLabel"));

    protected override List<GlitchTipSettings> Connections(UserSettings settings) => settings.GlitchTipConnections();

    protected override string CredentialKeyOf(GlitchTipSettings connection) => connection.CredentialKey;

    /// <summary>
    /// New panels start from the configured refresh and item-count defaults. Their bounds are only
    /// enforced later, in BuildPanels.
    /// </summary>
    protected override GlitchTipPanelSettings NewPanel() => new()
    {
        Name = Infrastructure.L.T("GlitchTipPanel_DefaultName"),
        RefreshMinutes = _defaults.DefaultRefreshMinutes,
        MaxItems = _defaults.DefaultMaxItems,
    };

    protected override bool EditConnectionDialog(GlitchTipSettings connection) => _dialogs.EditConnection(connection);

    /// <summary>
    /// The panel dialog receives only the connection id, not the connection object.
    /// </summary>
    protected override bool EditPanelDialog(GlitchTipPanelSettings panel, GlitchTipSettings connection, bool isNew)
        => _dialogs.EditPanel(panel, connection.Id, isNew);
}
