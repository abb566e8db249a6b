using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Providers.Demo;
using DevInbox.Providers.Todoist;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DevInbox.Shell.Modules;

/// <summary>
/// The Todoist module: panels over projects and saved filters of one or more Todoist accounts,
/// each account its own API token and provider.
/// </summary>
public sealed class TodoistModule(ITodoistDialogs dialogs) : ConnectionModule<TodoistSettings, TodoistPanelSettings>
{
    public const string ProviderId = "todoist";

    /// <summary>The glyph of the Todoist panels and their data source.</summary>
    public const string Glyph = "\uE73A";

    /// <summary>The single section older builds kept the one Todoist account in.</summary>
    private const string LegacySection = "Todoist";

    private const string DemoConnectionId = "demo-todoist-conn";

    public override string Id => ProviderId;

    public static void Register(IServiceCollection services, ModuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        services.AddSingleton<ITodoistDialogs, TodoistDialogs>();
        services.AddSingleton<ISourceModule, TodoistModule>();

        // Demo panels name the "demo-todoist" provider, so no client or store is needed there.
        if (context.IsDemo)
        {
            return;
        }

        services.AddHttpClient("DevInbox.Todoist", client =>
            client.DefaultRequestHeaders.UserAgent.ParseAdd(ModuleHttp.UserAgent));
        // One client per token: the dialogs test typed tokens, the providers use stored ones.
        services.AddSingleton<Func<string, TodoistApiClient>>(sp =>
        {
            var factory = sp.GetRequiredService<IHttpClientFactory>();
            var logger = sp.GetRequiredService<ILogger<TodoistApiClient>>();
            return token => new TodoistApiClient(factory.CreateClient("DevInbox.Todoist"), token, logger);
        });
        services.AddSingleton(sp =>
        {
            var store = new TodoistReadStore(sp.GetRequiredService<IStateStore>(), sp.GetRequiredService<ILogger<TodoistReadStore>>());
            store.Initialize();
            return store;
        });
    }

    /// <summary>
    /// The old single <c>Todoist</c> section becomes the first account, keeping its id and token
    /// key; true whenever the section was there. An unconfigured one is dropped.
    /// </summary>
    public override bool MigrateSettings(UserSettings settings)
    {
        var legacy = settings.TakeSection<TodoistSettings>(LegacySection);
        if (legacy is null)
        {
            return false;
        }

        var connections = settings.TodoistConnections();
        if (legacy.IsConfigured && connections.TrueForAll(c => c.Id != TodoistSettings.LegacyId))
        {
            legacy.Id = TodoistSettings.LegacyId;
            connections.Insert(0, legacy);
        }

        return true;
    }

    public override void EnsureDemoSettings(UserSettings settings)
    {
        var connections = settings.TodoistConnections();
        // Only the demo account stays; it is added once, so its filter tabs survive between runs.
        connections.RemoveAll(c => c.Id != DemoConnectionId);
        if (connections.Count == 0)
        {
            connections.Add(new TodoistSettings
            {
                Id = DemoConnectionId,
                Enabled = true,
                CredentialManagerKey = "todoist:" + DemoConnectionId,
                Panels =
                [
                    new TodoistPanelSettings
                    {
                        Id = DemoCatalog.TodoistPanelId,
                        Name = "Todoist",
                        ProjectIds = [.. DemoCatalog.TodoistProjectIds],
                        RefreshMinutes = 1,
                    },
                ],
            });
        }
    }

    /// <summary>
    /// One panel per panel of each configured account (the demo account in the demo), its sources
    /// the chosen projects (<c>proj:</c>) and saved filters (<c>filt:</c>). Refresh is at least 1
    /// minute, MaxItems clamped to 10..1000.
    /// </summary>
    public override IEnumerable<PanelDefinition> BuildPanels(UserSettings settings, bool demo) =>
        settings.TodoistConnections()
            .Where(c => demo ? c.Id == DemoConnectionId : c.IsConfigured)
            .SelectMany(connection => connection.Panels, (connection, panel) => new PanelDefinition(
                panel.Id,
                panel.Name,
                ProviderKind.Ticket,
                demo ? "demo-todoist" : ProviderId,
                [
                    .. panel.ProjectIds.Select(id => new SourceRef("proj:" + id, id, id)),
                    .. panel.FilterIds.Select(id => new SourceRef("filt:" + id, id, id)),
                ],
                TimeSpan.FromMinutes(Math.Max(1, panel.RefreshMinutes)),
                Math.Clamp(panel.MaxItems, 10, 1000),
                panel.FlashTaskbar,
                panel.Notifications,
                FeedDisplay.FeedText)
            {
                // Ties the panel to the provider synced under the account's Id.
                AccountId = connection.Id,
                Glyph = Glyph,
                CanEditConnection = !demo,
            });

    public override void SyncAccounts(UserSettings settings, AccountProviders accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        accounts.Sync<TodoistProvider, TodoistSettings>(
            ProviderId,
            settings.TodoistConnections().Where(c => c.IsConfigured),
            c => c.Id,
            (p, c) => p.Configure(c.CredentialManagerKey),
            p => p.Configure(null));
    }

    public override DataSourceChoice DataSource(UserSettings settings) => ConnectionChoice(
        settings,
        Glyph,
        L.T("DataSource_Todoist"),
        L.T("DataSource_TodoistHint"),
        c => c.DisplayName,
        c => L.F("DataSource_TodoistExistingHint", PanelNames(c)),
        new DataSourceAccount(null, L.T("DataSource_JiraNew"), L.T("DataSource_TodoistNewHint")),
        L.T("DataSource_JiraAccountLabel"));

    protected override List<TodoistSettings> Connections(UserSettings settings) => settings.TodoistConnections();

    protected override string CredentialKeyOf(TodoistSettings connection) => connection.CredentialManagerKey;

    protected override TodoistSettings NewConnection() => TodoistSettings.CreateNew();

    protected override TodoistPanelSettings NewPanel() => new() { Name = L.T("TodoistPanel_DefaultName") };

    protected override bool EditConnectionDialog(TodoistSettings connection) => dialogs.EditConnection(connection);

    protected override bool EditPanelDialog(TodoistPanelSettings panel, TodoistSettings connection, bool isNew)
        => dialogs.EditPanel(panel, connection, isNew);
}

/// <summary>The Todoist accounts of <see cref="UserSettings"/>.</summary>
public static class TodoistSettingsExtensions
{
    public static List<TodoistSettings> TodoistConnections(this UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.Section<List<TodoistSettings>>("TodoistConnections");
    }
}
