/*
 * Wires up and drives the plain RSS/Atom feed source. Register binds FeedDefaults and adds the
 * dialogs and this module; outside demo mode it also adds the byte-capped RssOptions, a named HTTP
 * client with proxy, decompression, redirects and retries, and the fetcher, stores and provider
 * singletons. At runtime the host calls BuildPanels to turn each FeedPanelSettings into a
 * PanelDefinition, and FeedIdFor gives every feed its source id. Add, EditPanel and RemovePanel
 * change the same feed panel list in host.Settings, and Add and EditPanel then call ApplySettings.
 * EnsureDemoSettings rebuilds the demo panels from DemoCatalog, and the two OPML commands move
 * panels between that list and a file.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Xml;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Providers.Demo;
using DevInbox.Providers.Rss;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Options;
using Polly;

namespace DevInbox.Shell.Modules;

/// <summary>
/// The Feeds module (<see cref="ProviderId"/> <c>rss</c>): hosts the feed panels of plain RSS/Atom sources
/// and owns the resilient HTTP client, <see cref="FeedFetcher"/> and <see cref="RssProvider"/>.
/// </summary>
public sealed class RssModule : ISourceModule
{
    /// <summary>The stable provider name, part of <c>PanelDefinition.ProviderId</c> settings.</summary>
    public const string ProviderId = "rss";

    /// <summary>
    /// Read once from options.Value in the constructor; refresh and item defaults for new, imported
    /// and built panels all come from this snapshot.
    /// </summary>
    private readonly FeedDefaults _defaults;
    private readonly IFeedDialogs _dialogs;

    public RssModule(IFeedDialogs dialogs, IOptions<FeedDefaults> options)
    {
        _dialogs = dialogs;
        _defaults = options.Value;
    }

    public string Id => ProviderId;

    public IEnumerable<ModuleCommand> Commands =>
    [
        new(L.T("Menu_ImportOpml"), ImportOpml, false),
        new(L.T("Menu_ExportOpml"), ExportOpml, true),
    ];

    public static void Register(IServiceCollection services, ModuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        services.Configure<FeedDefaults>(context.Configuration.GetSection("DevInbox:Feeds"));
        services.AddSingleton<IFeedDialogs, FeedDialogs>();
        services.AddSingleton<ISourceModule, RssModule>();

        // In demo mode none of the network services below are registered; BuildPanels then points
        // panels at the "demo-feed" provider id instead of "rss".
        if (context.IsDemo)
        {
            return;
        }

        // Downloads are byte-capped — a 2 GB feed must not become 2 GB of memory.
        services.AddSingleton<RssOptions>(sp =>
        {
            // The timeout is floored at one second, so a configured TimeoutSeconds of 0 or -5
            // still yields a 1-second timeout.
            var opts = sp.GetRequiredService<IOptions<FeedDefaults>>().Value;
            return new RssOptions
            {
                Timeout = TimeSpan.FromSeconds(Math.Max(1, opts.TimeoutSeconds)),
                MaxDownloadBytes = opts.MaxDownloadBytes,
                ReadStateCapPerFeed = opts.ReadStateCapPerFeed
            };
        });

        services.AddHttpClient("DevInbox.Feeds", client =>
        {
            // HttpClient's own timeout is disabled so it cannot cut the retry sequence short; any
            // time limit on a fetch must come from the caller, such as the Timeout carried in
            // RssOptions.
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd(ModuleHttp.UserAgent);
        })
        .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
        {
            UseProxy = true,
            DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        })
        .AddResilienceHandler("feeds", builder =>
        {
            // Up to 2 retries, so at most 3 attempts, with exponential delays starting at 1 s
            // (about 1 s, then 2 s, jittered). Retry-After headers are ignored, and the library's
            // default transient-failure predicate decides what is retried.
            builder.AddRetry(new HttpRetryStrategyOptions
            {
                MaxRetryAttempts = 2,
                Delay = TimeSpan.FromSeconds(1),
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = true,
                ShouldRetryAfterHeader = false
            });
        });

        services.AddSingleton<IFeedFetcher, FeedFetcher>();
        services.AddSingleton<FeedCacheStore>();
        // Built by a factory because the read store needs the per-feed cap, which only exists
        // after RssOptions is derived from FeedDefaults.
        services.AddSingleton(sp => new FeedReadStore(
            sp.GetRequiredService<DevInbox.Core.Abstractions.IStateStore>(),
            sp.GetRequiredService<RssOptions>().ReadStateCapPerFeed));
        services.AddSingleton<RssProvider>();
        // ISourceProvider and IFeedDiscovery both resolve the one RssProvider singleton, so the
        // two roles share its state.
        services.AddSingleton<ISourceProvider>(sp => sp.GetRequiredService<RssProvider>());
        services.AddSingleton<IFeedDiscovery>(sp => sp.GetRequiredService<RssProvider>());
    }

    /// <summary>The id a feed source carries — the configured one, otherwise a stable hash of its URL.</summary>
    public static string FeedIdFor(FeedSettings feed)
    {
        ArgumentNullException.ThrowIfNull(feed);
        // An explicit id wins; an empty or whitespace-only id counts as absent and falls through
        // to the hash.
        if (!string.IsNullOrWhiteSpace(feed.Id))
        {
            return feed.Id;
        }

        // Stable across releases: the key the feed's read state lives under has to survive updates.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            feed.Url.Trim().ToUpperInvariant()));
        return "f" + Convert.ToHexStringLower(hash)[..12];
    }

    public void EnsureDemoSettings(UserSettings settings)
    {
        var panels = settings.FeedPanels();
        foreach (var (panel, name) in DemoCatalog.FeedPanels)
        {
            // Panels are matched by id, so a demo panel is created only once and the user's later
            // name or refresh changes survive.
            var existing = panels.Find(p => p.Id == panel.PanelId);
            if (existing == null)
            {
                existing = new FeedPanelSettings
                {
                    Id = panel.PanelId,
                    Name = name,
                    RefreshMinutes = 1,
                    FlashTaskbar = true
                };
                // Only "demo-feed-2" gets a starter "CVE" keyword filter tab, and only when the
                // panel is first created.
                if (panel.PanelId == "demo-feed-2")
                {
                    existing.FilterTabs.Add(new FilterTabSettings
                    {
                        Name = "CVE",
                        Filter = new DevInbox.Core.Filtering.FilterDefinition { Keywords = "CVE" }
                    });
                }
                panels.Add(existing);
            }

            // Demo sources belong to the demo; replace them each run.
            existing.Feeds =
            [
                .. panel.Sources.Select(s => new FeedSettings { Id = s.Id, Name = s.Name, Url = s.Address })
            ];
        }

        // Drop demo feed panels that the catalog no longer knows.
        panels.RemoveAll(p => DemoCatalog.FeedPanels.All(d => d.Item1.PanelId != p.Id));
    }

    /// <summary>
    /// A blank feed name falls back to its URL. Refresh is floored at MinRefreshMinutes (a minimum
    /// of 5 with a panel set to 1 gives 5 minutes), and MaxItems is at least 10.
    /// </summary>
    public IEnumerable<PanelDefinition> BuildPanels(UserSettings settings, bool demo) =>
        settings.FeedPanels().Select(panel => new PanelDefinition(
            panel.Id,
            panel.Name,
            ProviderKind.Feed,
            demo ? "demo-feed" : ProviderId,
            [.. panel.Feeds.Select(f => new SourceRef(FeedIdFor(f), string.IsNullOrWhiteSpace(f.Name) ? f.Url : f.Name, f.Url))],
            TimeSpan.FromMinutes(Math.Max(_defaults.MinRefreshMinutes, panel.RefreshMinutes)),
            Math.Max(10, panel.MaxItems),
            panel.FlashTaskbar,
            panel.Notifications,
            panel.Display));

    /// <summary>
    /// Returns the panel's live list, so callers change settings directly; null when no feed panel
    /// has that id.
    /// </summary>
    public List<FilterTabSettings>? FilterTabsOf(UserSettings settings, string panelId) =>
        settings.FeedPanels().Find(p => p.Id == panelId)?.FilterTabs;

    public DataSourceChoice? DataSource(UserSettings settings) => new(
        Id, Glyph: "\uE8A1", Title: L.T("DataSource_Feed"), Description: L.T("DataSource_FeedHint"),
        Accounts: [], AccountLabel: null);

    /// <summary>
    /// accountId is ignored because feeds have no accounts; the panel is appended only if the
    /// dialog is confirmed.
    /// </summary>
    public void Add(string? accountId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var panel = new FeedPanelSettings
        {
            Name = L.T("FeedPanel_DefaultName"),
            RefreshMinutes = _defaults.DefaultRefreshMinutes,
            MaxItems = _defaults.DefaultMaxItems
        };
        if (_dialogs.EditPanel(panel, isNew: true))
        {
            host.Settings.FeedPanels().Add(panel);
            host.ApplySettings();
        }
    }

    public void EditPanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var panels = host.Settings.FeedPanels();
        // In demo mode original stays null, so editing a demo feed panel does nothing.
        var original = host.IsDemo ? null : panels.Find(p => p.Id == panelId);
        if (original == null)
        {
            return;
        }

        // Edit a copy so Cancel leaves live settings untouched; the filter tabs are not edited
        // by the dialog and are carried over from the original.
        var edit = SettingsService.Clone(original);
        if (_dialogs.EditPanel(edit, isNew: false))
        {
            edit.FilterTabs = original.FilterTabs;
            // Replacing in place keeps the panel's position in the list.
            panels[panels.IndexOf(original)] = edit;
            host.ApplySettings();
        }
    }

    public void RemovePanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Removes every panel with that id; an unknown id changes nothing.
        host.Settings.FeedPanels().RemoveAll(p => p.Id == panelId);
    }

    // --- OPML ---

    private void ImportOpml(IModuleHost host)
    {
        var path = host.Dialogs.PickOpenFile(L.T("Opml_FileFilter"));
        if (path == null)
        {
            return;
        }

        try
        {
            // Imported panels get the configured refresh and item defaults and are appended after
            // the existing ones, not merged with them.
            var panels = Opml.Import(File.ReadAllText(path), _defaults.DefaultRefreshMinutes, _defaults.DefaultMaxItems);
            host.Settings.FeedPanels().AddRange(panels);
            host.ApplySettings();
        }
        catch (Exception ex) when (ex is IOException or XmlException or UnauthorizedAccessException)
        {
            // Only file access and XML errors are reported to the user; any other exception
            // propagates.
            host.Dialogs.ShowError(L.F("Opml_ImportFailed", ex.Message));
        }
    }

    private static void ExportOpml(IModuleHost host)
    {
        var path = host.Dialogs.PickSaveFile(L.T("Opml_FileFilter"), "devinbox-feeds.opml");
        if (path == null)
        {
            return;
        }

        try
        {
            // An existing file at the chosen path is overwritten with the OPML of every feed
            // panel.
            File.WriteAllText(path, Opml.Export(host.Settings.FeedPanels()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            host.Dialogs.ShowError(L.F("Opml_ExportFailed", ex.Message));
        }
    }
}
