/*
 * Provides the stock-ticker source. Register adds the dialogs and this module, then either a
 * simulated quote client in demo mode or a named HTTP client with a narrowed retry policy plus the
 * Yahoo quote client, and in both cases the provider singleton. BuildPanels turns each ticker
 * panel's symbol list into a quote PanelDefinition, clamping refresh and speed. Add, EditPanel and
 * RemovePanel change the list reached through StockTickerPanels. Unlike the feed module, demo mode
 * keeps the real provider over simulated quotes, and editing still works there.
 */
using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using DevInbox.Providers.YahooStockTicker;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;
using Polly;
using System.Net.Http;

namespace DevInbox.Shell.Modules;

/// <summary>
/// The stock-ticker source module: owns the ticker panel settings, the demo panel,
/// registration (<see cref="Register"/> — the `YahooStockTickerProvider` and its quote client,
/// real or simulated), panel materialization and panel editing.
/// </summary>
public sealed class StockTickerModule : ISourceModule
{
    /// <summary>The glyph of the ticker panels and their data source.</summary>
    public const string Glyph = "\uE9D2";

    /// <summary>Fixed id of the demo ticker panel.</summary>
    public const string DemoPanelId = "demo-stocks";

    /// <summary>Minimum refresh for a quote panel: Yahoo's unofficial quote API must not be hammered.</summary>
    public const int MinRefreshSeconds = 15;

    private readonly IStockTickerDialogs _dialogs;

    public StockTickerModule(IStockTickerDialogs dialogs) => _dialogs = dialogs;

    public string Id => "stockticker";

    public static void Register(IServiceCollection services, ModuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        services.AddSingleton<IStockTickerDialogs, StockTickerDialogs>();
        services.AddSingleton<ISourceModule, StockTickerModule>();

        if (context.IsDemo)
        {
            // The simulated client takes the container's TimeProvider, which must therefore be
            // registered in demo mode.
            services.AddSingleton<IStockQuoteClient>(sp => new SimulatedQuoteClient(sp.GetRequiredService<TimeProvider>()));
        }
        else
        {
            // Quotes get the same retry as the feeds, limited to transient failures.
            services.AddHttpClient("DevInbox.YahooStockTicker", client =>
            {
                // The client timeout is disabled so the whole retry sequence is not bounded by
                // HttpClient's default.
                client.Timeout = Timeout.InfiniteTimeSpan;
                client.DefaultRequestHeaders.UserAgent.ParseAdd(ModuleHttp.UserAgent);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                UseProxy = true,
                DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials,
                AutomaticDecompression = System.Net.DecompressionMethods.All,
                PooledConnectionLifetime = TimeSpan.FromMinutes(10)
            })
            .AddResilienceHandler("stockticker", builder =>
            {
                // Up to 2 retries with exponential, jittered delays from 1 s. This ShouldHandle
                // replaces the library's default predicate, so 429 and any 4xx other than 408 are
                // never retried.
                builder.AddRetry(new HttpRetryStrategyOptions
                {
                    MaxRetryAttempts = 2,
                    Delay = TimeSpan.FromSeconds(1),
                    BackoffType = DelayBackoffType.Exponential,
                    UseJitter = true,
                    ShouldHandle = args =>
                    {
                        // Server trouble only — retrying a 404 for an unknown symbol learns nothing.
                        var retry = args.Outcome.Exception is System.Net.Http.HttpRequestException ||
                                    args.Outcome.Result?.StatusCode is { } status &&
                                   ((int)status >= 500 || status == System.Net.HttpStatusCode.RequestTimeout);
                        // Because && binds tighter than ||, this retries on an
                        // HttpRequestException, or on a response with status 500 or above or 408.
                        return ValueTask.FromResult(retry);
                    }
                });
            });

            // A default YahooQuoteOptions instance; nothing here binds it to configuration.
            services.AddSingleton(new YahooQuoteOptions());
            services.AddSingleton<IStockQuoteClient, YahooQuoteClient>();
        }

        // Registered in both modes, so demo and live differ only in the IStockQuoteClient behind
        // the provider; ISourceProvider resolves this same instance.
        services.AddSingleton<YahooStockTickerProvider>();
        services.AddSingleton<ISourceProvider>(sp => sp.GetRequiredService<YahooStockTickerProvider>());
    }

    public void EnsureDemoSettings(UserSettings settings)
    {
        var panels = settings.StockTickerPanels();
        // Unlike the feed demo, an existing demo ticker is left as is, symbols included.
        if (panels.Exists(p => p.Id == DemoPanelId))
        {
            // The user's changes to the demo ticker survive.
            return;
        }

        panels.Add(new StockTickerPanelSettings
        {
            Id = DemoPanelId,
            Name = UiText.Pick("Börse", "Markets"),
            Symbols = ["MSFT", "AAPL", "NVDA", "SAP.DE", "^GDAXI", "EURUSD=X"],
            RefreshSeconds = 20
        });
    }

    /// <summary>
    /// Each symbol becomes one source whose id, name and address are the symbol. Refresh is floored
    /// at 15 s (5 gives 15, 20 stays 20), MaxItems is one per symbol but at least 1, and Speed is
    /// clamped to 10–400.
    /// </summary>
    public IEnumerable<PanelDefinition> BuildPanels(UserSettings settings, bool demo) =>
        settings.StockTickerPanels().Select(panel =>
        {
            return new PanelDefinition(
                panel.Id, panel.Name, ProviderKind.Quote, Id,
                Sources: [.. panel.Symbols.Select(s => new SourceRef(s, s, s))],
                RefreshInterval: TimeSpan.FromSeconds(Math.Max(MinRefreshSeconds, panel.RefreshSeconds)),
                MaxItems: Math.Max(1, panel.Symbols.Count),
                FlashTaskbar: false, Notifications: false,
                FeedDisplay: FeedDisplay.FeedText)
            {
                Glyph = Glyph,
                TickerSpeed = Math.Clamp(panel.Speed, 10, 400)
            };
        });

    /// <summary>
    /// Returns the live list, or null when no ticker panel has that id.
    /// </summary>
    public List<FilterTabSettings>? FilterTabsOf(UserSettings settings, string panelId) =>
        settings.StockTickerPanels().Find(p => p.Id == panelId)?.FilterTabs;

    public DataSourceChoice? DataSource(UserSettings settings) => new(
        Id, Glyph, Title: L.T("DataSource_StockTicker"), Description: L.T("DataSource_StockTickerHint"),
        Accounts: [], AccountLabel: null);

    /// <summary>
    /// accountId is ignored; the panel is added only when the dialog is confirmed.
    /// </summary>
    public void Add(string? accountId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var panel = new StockTickerPanelSettings { Name = L.T("StockTicker_DefaultName") };
        if (_dialogs.EditPanel(panel, isNew: true))
        {
            host.Settings.StockTickerPanels().Add(panel);
            host.ApplySettings();
        }
    }

    public void EditPanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var panels = host.Settings.StockTickerPanels();
        var existing = panels.Find(p => p.Id == panelId);
        if (existing == null)
        {
            return;
        }

        // The dialog edits a clone, so Cancel leaves the live panel untouched; on OK the clone,
        // filter tabs included, replaces the original at the same index.
        var edit = SettingsService.Clone(existing);
        if (_dialogs.EditPanel(edit, isNew: false))
        {
            panels[panels.IndexOf(existing)] = edit;
            host.ApplySettings();
        }
    }

    public void RemovePanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Removes every panel with that id; an unknown id changes nothing.
        host.Settings.StockTickerPanels().RemoveAll(p => p.Id == panelId);
    }
}

/// <summary>Access to the ticker panels in the user settings.</summary>
public static class StockTickerSettingsExtensions
{
    public static List<StockTickerPanelSettings> StockTickerPanels(this UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Every method of the module reads and writes ticker panels through the list in this
        // "StockTickerPanels" section.
        return settings.Section<List<StockTickerPanelSettings>>("StockTickerPanels");
    }
}
