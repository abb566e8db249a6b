/*
 * Registers the Jira services and turns the saved Jira connections into panels and provider
 * options. Register binds the defaults and adds the dialogs and the module; outside demo mode it
 * also adds a named HTTP client with retries, the client factory, the read store, the provider and
 * the connector. BuildPanels builds panel definitions from each configured connection's panels
 * that have a JQL query. SyncAccounts configures one JiraProvider per configured connection
 * through ToJiraOptions. MigrateSettings moves an older single-connection section into the
 * connection list, and the remaining overrides give the ConnectionModule base its connection list,
 * credential keys, new-panel defaults and dialogs.
 */
using DevInbox.Core.Models;
using DevInbox.Providers.Jira;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace DevInbox.Shell.Modules;

/// <summary>
/// The Jira module: panels that run JQL queries against one or more Jira connections.
/// A connection whose URL won't normalise gets no provider options.
/// </summary>
public sealed class JiraModule : ConnectionModule<JiraSettings, JiraPanelSettings>
{
    private readonly IJiraDialogs _dialogs;
    private readonly JiraDefaults _defaults;

    /// <summary>
    /// Used as the module id, as the provider id of non-demo panels, and as the id given to a
    /// migrated legacy connection; demo panels use "demo-jira" instead.
    /// </summary>
    public const string ProviderId = "jira";
    private const string LegacySection = "Jira";

    public JiraModule(IJiraDialogs dialogs, IOptions<JiraDefaults> options)
    {
        _dialogs = dialogs;
        _defaults = options.Value;
    }

    public override string Id => ProviderId;

    public static void Register(IServiceCollection services, ModuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // ToJiraOptions and NewPanel read the values bound here.
        services.Configure<JiraDefaults>(context.Configuration.GetSection("DevInbox:Jira"));
        services.AddSingleton<IJiraDialogs, JiraDialogs>();
        services.AddSingleton<ISourceModule, JiraModule>();

        // In demo mode, registration stops here, so none of the HTTP client, read store, provider
        // or connector is registered.
        if (context.IsDemo) return;
        services.AddHttpClient("DevInbox.Jira", c =>
        {
            // The HttpClient itself never times a request out, which leaves any time limit to the
            // caller.
            c.Timeout = Timeout.InfiniteTimeSpan;
            c.DefaultRequestHeaders.UserAgent.ParseAdd(ModuleHttp.UserAgent);
        }).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
        {
            UseProxy = true,
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            AutomaticDecompression = DecompressionMethods.All,
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        }).AddResilienceHandler(ProviderId, builder =>
        {
            // With two retries, a request is tried at most three times, with exponential, jittered
            // delays starting from about one second.
            builder.AddRetry(new Microsoft.Extensions.Http.Resilience.HttpRetryStrategyOptions
            {
                MaxRetryAttempts = 2,
                Delay = TimeSpan.FromSeconds(1),
                BackoffType = Polly.DelayBackoffType.Exponential,
                UseJitter = true,
            });
        });
        services.AddSingleton<IJiraClientFactory, JiraClientFactory>();
        // The read store is built over the shared state store with a fixed cap of 5000.
        services.AddSingleton(sp => new JiraReadStore(sp.GetRequiredService<Core.Abstractions.IStateStore>(), 5000));
        services.AddSingleton<JiraProvider>();
        services.AddSingleton<IJiraConnector, JiraConnector>();
    }

    /// <summary>Turns one Jira connection's saved settings into provider options, or null when its URL doesn't normalise.</summary>
    public static JiraOptions? ToJiraOptions(JiraSettings jira, JiraDefaults defaults)
    {
        ArgumentNullException.ThrowIfNull(jira);
        ArgumentNullException.ThrowIfNull(defaults);
        // A null result reaches SyncAccounts, which passes it straight to the provider's
        // Configure.
        if (!JiraOptions.TryNormalizeBaseUrl(jira.BaseUrl, out var url)) return null;

        // Any Auth value other than Basic, ApiToken or Anonymous maps to Token. The timeout has a
        // floor of five seconds: TimeoutSeconds 2 gives 5 s, while 20 stays 20 s.
        return new JiraOptions
        {
            BaseUrl = url,
            AuthMode = jira.Auth switch
            {
                JiraAuth.Basic => JiraAuthMode.Basic,
                JiraAuth.ApiToken => JiraAuthMode.ApiToken,
                JiraAuth.Anonymous => JiraAuthMode.Anonymous,
                _ => JiraAuthMode.Token,
            },
            Username = jira.Username.Trim(),
            Timeout = TimeSpan.FromSeconds(Math.Max(5, defaults.TimeoutSeconds)),
        };
    }

    public override bool MigrateSettings(UserSettings settings)
    {
        // A null result means there is no legacy section, so nothing is migrated and false is
        // returned.
        var legacy = settings.TakeSection<JiraSettings>(LegacySection);
        if (legacy == null) return false;

        var list = settings.JiraConnections();
        if (legacy.IsConfigured)
        {
            // The legacy connection is inserted only if no existing connection already has the id
            // "jira", so ids stay unique. Otherwise it is dropped, but the method still returns
            // true because a section was found.
            bool providerIdUnused = list.TrueForAll(j => j.Id != ProviderId);
            if (providerIdUnused)
            {
                legacy.Id = ProviderId;
                list.Insert(0, legacy);
            }
        }
        return true;
    }

    public override void EnsureDemoSettings(UserSettings settings)
    {
        var jira = settings.JiraConnections();
        // Every connection except the demo one is removed, and the demo connection is added only
        // when it is missing, so repeated calls leave a single demo connection.
        jira.RemoveAll(c => c.Id != "demo-jira-conn");
        if (jira.Count == 0)
            jira.Add(new JiraSettings
            {
                Id = "demo-jira-conn",
                BaseUrl = "https://jira.example.com",
                Panels = [new JiraPanelSettings { Id = "demo-jira", Name = LegacySection, Jql = "assignee = currentUser()", RefreshMinutes = 1 }],
            });
    }

    public override IEnumerable<PanelDefinition> BuildPanels(UserSettings settings, bool demo)
    {
        // In demo mode only the demo connection counts; otherwise only configured ones do. Panels
        // with an empty EffectiveJql are skipped. The refresh interval is at least one minute, and
        // MaxItems is clamped to 10..1000, so 5 becomes 10 and 5000 becomes 1000.
        return settings.JiraConnections()
            .Where(c => demo ? c.Id == "demo-jira-conn" : c.IsConfigured)
            .SelectMany(connection => connection.Panels.Where(p => p.EffectiveJql.Length > 0)
                .Select(panel => new PanelDefinition(
                    Id: panel.Id,
                    Name: panel.Name,
                    Kind: ProviderKind.Ticket,
                    ProviderId: demo ? "demo-jira" : ProviderId,
                    Sources: [new SourceRef("query", panel.FilterName ?? "JQL", panel.EffectiveJql)],
                    RefreshInterval: TimeSpan.FromMinutes(Math.Max(1, panel.RefreshMinutes)),
                    MaxItems: Math.Clamp(panel.MaxItems, 10, 1000),
                    FlashTaskbar: panel.FlashTaskbar,
                    Notifications: panel.Notifications,
                    FeedDisplay: FeedDisplay.FeedText)
                {
                    // The connection id is what AccountLabel later looks up. Demo panels are
                    // marked as not editable.
                    AccountId = connection.Id,
                    CanEditConnection = !demo,
                }));
    }

    public override void SyncAccounts(UserSettings settings, AccountProviders accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        // Accounts are keyed by connection id, and only configured connections are passed. The
        // final delegate clears a provider by configuring it with null options.
        void Apply(JiraProvider p, JiraSettings c) => p.Configure(ToJiraOptions(c, _defaults));
        accounts.Sync<JiraProvider, JiraSettings>(ProviderId,
            settings.JiraConnections().Where(c => c.IsConfigured), c => c.Id, Apply, p => p.Configure(null));
    }

    public override string? AccountLabel(UserSettings settings, string providerId, string? accountId)
    {
        var connections = settings.JiraConnections();
        // A label is returned only for Jira panels, real or demo, and only when there is more than
        // one connection. An unmatched accountId also yields null.
        if ((providerId != ProviderId && providerId != "demo-jira") || connections.Count <= 1)
            return null;
        return connections.Find(c => c.Id == accountId)?.DisplayName;
    }

    public override DataSourceChoice? DataSource(UserSettings settings)
        => ConnectionChoice(settings,
            glyph: "\uE8FD",
            title: L.T("DataSource_Jira"),
            description: L.T("DataSource_JiraHint"),
            existingName: c => c.DisplayName,
            existingDescription: c => L.F("DataSource_JiraExistingHint", PanelNames(c)),
            create: new DataSourceAccount(null, L.T("DataSource_JiraNew"), L.T("DataSource_JiraNewHint")),
            accountLabel: L.T("DataSource_JiraAccountLabel"));

    protected override List<JiraSettings> Connections(UserSettings settings) => settings.JiraConnections();

    /// <summary>
    /// The key comes from the normalised URL, so connections with the same base URL share a
    /// credential key. A URL that won't normalise gives no key.
    /// </summary>
    protected override string? CredentialKeyOf(JiraSettings connection)
        => JiraOptions.TryNormalizeBaseUrl(connection.BaseUrl, out var url)
            ? JiraOptions.CredentialKeyFor(url)
            : null;

    /// <summary>
    /// The new panel's refresh interval and item limit come from the configured defaults.
    /// </summary>
    protected override JiraPanelSettings NewPanel() => new()
    {
        Name = L.T("JiraPanel_DefaultName"),
        RefreshMinutes = _defaults.DefaultRefreshMinutes,
        MaxItems = _defaults.DefaultMaxItems,
    };

    protected override bool EditConnectionDialog(JiraSettings connection) => _dialogs.EditConnection(connection);

    /// <summary>
    /// The panel dialog receives only the connection's id, not the connection itself.
    /// </summary>
    protected override bool EditPanelDialog(JiraPanelSettings panel, JiraSettings connection, bool isNew)
        => _dialogs.EditPanel(panel, connection.Id, isNew);
}
