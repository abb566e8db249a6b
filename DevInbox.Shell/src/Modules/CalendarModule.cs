/*
 * Connects the read-only calendar source to the shell. Register always adds the dialogs and the
 * module, but adds the HTTP client, fetcher and provider only outside the demo profile. The demo
 * profile instead gets a seeded panel whose calendar points at an unreachable host and uses the
 * "demo-calendar" provider ID. Panel definitions are built from the calendar panel list in the
 * user settings, with clamped refresh, item and look-ahead values. Add and edit change that list;
 * remove also deletes each calendar's stored credentials.
 */
using System.Net;
using System.Net.Http;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using DevInbox.Providers.Calendar;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;
using Polly;

namespace DevInbox.Shell.Modules;

/// <summary>
/// Verbindet das Kalender-Panel mit der Shell: Panels aus den Einstellungen, der Quellen-Schrank,
/// Einrichtung/Bearbeiten/Löschen sowie Dialog, Anmeldedaten und der Verbindungstest.
/// Read-only: ein Kalender wird gelesen, nie angelegt oder geändert.
/// </summary>
public sealed class CalendarModule(ICalendarDialogs dialogs, ICredentialStore credentials) : ISourceModule
{
    private readonly ICalendarDialogs _dialogs = dialogs;
    private readonly ICredentialStore _credentials = credentials;

    public string Id => "calendar";

    /// <summary>Meldet Dialoge, Modul, Kalender-Client und Provider im Service-Container an.</summary>
    public static void Register(IServiceCollection services, ModuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        services.AddSingleton<ICalendarDialogs, CalendarDialogs>();
        services.AddSingleton<ISourceModule, CalendarModule>();
        // In the demo profile registration stops here, so no HTTP client, fetcher or calendar
        // provider is registered.
        if (context.IsDemo)
        {
            return;
        }

        services.AddSingleton(new CalendarOptions());

        // This configuration applies only to clients created under the name "DevInbox.Calendar".
        // Redirects are followed at most five times, and pooled connections are replaced after ten
        // minutes. The retry handler allows up to two retries after the first attempt, with delays
        // starting at one second and growing exponentially, with jitter.
        services.AddHttpClient("DevInbox.Calendar", client =>
        {
            // Der Kalender bricht über die Abruf-CancellationToken ab; der Client kann also ohne
            // zweites Zeitlimit leben.
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd(ModuleHttp.UserAgent);
        }).ConfigurePrimaryHttpMessageHandler(() =>
            new SocketsHttpHandler
            {
                UseProxy = true,
                DefaultProxyCredentials = CredentialCache.DefaultCredentials,
                AutomaticDecompression = DecompressionMethods.All,
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 5,
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            })
            .AddResilienceHandler("calendar", builder => builder
                .AddRetry(new HttpRetryStrategyOptions
                {
                    MaxRetryAttempts = 2,
                    Delay = TimeSpan.FromSeconds(1),
                    BackoffType = DelayBackoffType.Exponential,
                    UseJitter = true,
                }));

        services.AddSingleton<ICalendarFetcher, CalendarFetcher>();
        // CalendarProvider is registered once as a concrete singleton. The two interface
        // registrations below resolve that same instance, so the source provider and the tester
        // are one object.
        services.AddSingleton<CalendarProvider>();
        services.AddSingleton<ISourceProvider>(sp => sp.GetRequiredService<CalendarProvider>());
        services.AddSingleton<ICalendarTester>(sp => sp.GetRequiredService<CalendarProvider>());
    }

    /// <summary>
    /// Legt für das Demo-Profil ein Kalender-Panel mit einer erfundenen Verbindung an oder setzt
    /// Name und Kalender eines vorhandenen Demo-Panels zurück.
    /// </summary>
    public void EnsureDemoSettings(UserSettings settings)
    {
        var panels = settings.CalendarPanels();
        var panel = panels.Find(p => p.Id == "demo-calendar");
        if (panel is null)
        {
            // RefreshMinutes 1 is set only when the demo panel is first created; later calls keep
            // whatever refresh interval the panel has.
            panel = new CalendarPanelSettings { Id = "demo-calendar", RefreshMinutes = 1 };
            panels.Add(panel);
        }

        panel.Name = UiText.Pick("Kalender", "Calendar");
        // The name and the calendar list are overwritten on every call, replacing any calendars
        // the user added to the demo panel.
        panel.Calendars =
        [
            new CalendarSettings
            {
                Id = "demo-work",
                Name = UiText.Pick("Arbeit", "Work"),
                // Niemals erreichbar: der Client wird im Demo-Profil nicht einmal angelegt.
                Host = "demo.invalid",
            },
        ];
    }

    /// <summary>
    /// In demo mode each panel points at the "demo-calendar" provider ID instead of "calendar", and
    /// a calendar with a blank name shows its host instead. Worked values: RefreshMinutes 0 becomes
    /// one minute, MaxItems 5 becomes 10 and 5000 becomes 1000, and DaysAhead 0 becomes one day
    /// while 400 becomes 366.
    /// </summary>
    public IEnumerable<PanelDefinition> BuildPanels(UserSettings settings, bool demo) =>
        settings.CalendarPanels().Select(panel => new PanelDefinition(
            panel.Id,
            panel.Name,
            ProviderKind.Calendar,
            demo ? "demo-calendar" : "calendar",
            [.. panel.Calendars.Select(c => new SourceRef(
                c.Id,
                string.IsNullOrWhiteSpace(c.Name) ? c.Host : c.Name,
                CalendarOptions.CredentialKeyFor(c.Id)))],
            TimeSpan.FromMinutes(Math.Max(1, panel.RefreshMinutes)),
            Math.Clamp(panel.MaxItems, 10, 1000),
            panel.FlashTaskbar, panel.Notifications,
            FeedDisplay.FeedText)
        {
            // `DaysAhead` steuert die Vorausschau.
            LookAhead = TimeSpan.FromDays(Math.Clamp(panel.DaysAhead, 1, 366)),
        });

    /// <summary>
    /// Returns null when no calendar panel has the given ID.
    /// </summary>
    public List<FilterTabSettings>? FilterTabsOf(UserSettings settings, string panelId) =>
        settings.CalendarPanels().Find(p => p.Id == panelId)?.FilterTabs;

    /// <summary>
    /// The calendar entry lists no accounts in the source picker.
    /// </summary>
    public DataSourceChoice DataSource(UserSettings settings) => new(
        Id, "\uE787", L.T("DataSource_Calendar"), L.T("DataSource_CalendarHint"), []);

    // ── Bearbeiten ──

    public void Add(string? accountId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var panel = new CalendarPanelSettings { Name = L.T("CalendarPanel_DefaultName") };
        // The panel is added, and the host told to apply settings, only when the dialog is
        // confirmed.
        if (_dialogs.EditPanel(panel, isNew: true))
        {
            host.Settings.CalendarPanels().Add(panel);
            host.ApplySettings();
        }
    }

    public void EditPanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        // In the demo profile no calendar panel can be edited; the call returns without opening
        // the dialog.
        if (host.IsDemo)
        {
            return;
        }

        var panels = host.Settings.CalendarPanels();
        var panel = panels.Find(p => p.Id == panelId);
        if (panel is null)
        {
            return;
        }

        // The dialog works on a clone, so cancelling leaves the stored panel unchanged.
        var edited = SettingsService.Clone(panel);
        if (_dialogs.EditPanel(edited, isNew: false))
        {
            // Die Filter-Reiter bleiben dem Tabulator (Reiter umsortieren per Drag & Drop).
            edited.FilterTabs = panel.FilterTabs;
            // Replacing the panel at the original's index keeps its position in the list.
            panels[panels.IndexOf(panel)] = edited;
            host.ApplySettings();
        }
    }

    public void RemovePanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var panels = host.Settings.CalendarPanels();
        var panel = panels.Find(p => p.Id == panelId);
        if (panel is null)
        {
            return;
        }

        // Jeder Kalender hat eigene Anmeldedaten; sie gehen mit dem Panel.
        foreach (var calendar in panel.Calendars)
        {
            // The key comes from CalendarOptions.CredentialKeyFor, the same call BuildPanels uses
            // for each SourceRef, so this deletes the credentials the panel's calendars were
            // given.
            _credentials.Delete(CalendarOptions.CredentialKeyFor(calendar.Id));
        }

        // Removes this panel object, which was found by ID above and whose credentials are already
        // deleted.
        panels.Remove(panel);
    }
}
