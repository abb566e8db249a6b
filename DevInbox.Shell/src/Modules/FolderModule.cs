/*
 * Provides the folder panel type. Register adds the dialogs and the module to the container, and
 * outside the demo profile also adds the read store and the provider. BuildPanels turns each
 * folder panel in the settings into a panel definition, with the refresh interval and item count
 * kept within limits. Add, EditPanel and RemovePanel change the list returned by FolderPanels in
 * place; Add and EditPanel call ApplySettings only after the dialog is accepted. DataSource offers
 * the folder source with no accounts.
 */
using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Providers.Folder;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DevInbox.Shell.Modules;

/// <summary>
/// Kapselt das Ordner-Panel (einziger Spaltentyp ohne Zugangsverwaltung): `BuildPanels` baut aus
/// den Ordner-Panels der Einstellungen die Panel-Definitionen, `Add`/`EditPanel` verdrahten den
/// Panel-Dialog, `FilterTabsOf` liefert den Tabulator-Block.
/// Read-only: ein beobachteter Ordner wird nie verändert.
/// </summary>
public sealed class FolderModule(IFolderDialogs dialogs) : ISourceModule
{
    public const string Glyph = "\uE8B7";

    private readonly IFolderDialogs _dialogs = dialogs;

    public string Id => "folder";

    /// <summary>Meldet Dialoge, Modul, Lese-Store und Provider im Service-Container an.</summary>
    public static void Register(IServiceCollection services, ModuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        services.AddSingleton<IFolderDialogs, FolderDialogs>();
        services.AddSingleton<ISourceModule, FolderModule>();
        // In the demo profile registration stops here, so neither the read store nor the provider
        // is added.
        if (context.IsDemo)
        {
            return;
        }

        services.AddSingleton(sp =>
            new FolderReadStore(sp.GetRequiredService<IStateStore>(), 5000));
        services.AddSingleton<FolderProvider>();
        // This resolves to the same FolderProvider singleton, so both service types share one
        // instance.
        services.AddSingleton<ISourceProvider>(sp =>
            sp.GetRequiredService<FolderProvider>());
    }

    /// <summary>
    /// In demo mode no panels are built. For example, RefreshMinutes 0 becomes a 1-minute interval,
    /// MaxItems 5000 becomes 2000 and MaxItems 3 becomes 10. A blank folder name falls back to its
    /// path, and a blank pattern becomes null while any other pattern is trimmed.
    /// </summary>
    public IEnumerable<PanelDefinition> BuildPanels(UserSettings settings, bool demo)
    {
        // Im Demo-Profil bleibt das Panel aus (Beobachtungsordner sind nutzereigen).
        return demo ? [] : settings.FolderPanels().Select(panel => new PanelDefinition(
            panel.Id,
            panel.Name,
            ProviderKind.File,
            "folder",
            [.. panel.Folders.Select(f => new SourceRef(
                f.Id,
                string.IsNullOrWhiteSpace(f.Name) ? f.Path : f.Name,
                f.Path)
            {
                Recursive = f.IncludeSubfolders,
                Pattern = string.IsNullOrWhiteSpace(f.Pattern) ? null : f.Pattern.Trim(),
            })],
            TimeSpan.FromMinutes(Math.Max(1, panel.RefreshMinutes)),
            Math.Clamp(panel.MaxItems, 10, 2000),
            panel.FlashTaskbar, panel.Notifications,
            FeedDisplay.FeedText)
        {
            Glyph = Glyph,
        });
    }

    public List<FilterTabSettings>? FilterTabsOf(UserSettings settings, string panelId) =>
        settings.FolderPanels().Find(p => p.Id == panelId)?.FilterTabs;

    public DataSourceChoice DataSource(UserSettings settings) => new(
        Id, Glyph, L.T("DataSource_Folder"), L.T("DataSource_FolderHint"), []);

    // ── Bearbeiten ──

    public void Add(string? accountId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var panel = new FolderPanelSettings { Name = L.T("FolderPanel_DefaultName") };
        // accountId is ignored here. The panel reaches the settings only if the dialog is
        // accepted, so cancelling needs no cleanup.
        if (_dialogs.EditPanel(panel, isNew: true))
        {
            host.Settings.FolderPanels().Add(panel);
            host.ApplySettings();
        }
    }

    public void EditPanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        if (host.IsDemo)
        {
            return;
        }

        var panels = host.Settings.FolderPanels();
        var panel = panels.Find(p => p.Id == panelId);
        if (panel is null)
        {
            return;
        }

        // The dialog works on a copy, so cancelling leaves the stored panel untouched.
        var edited = SettingsService.Clone(panel);
        if (_dialogs.EditPanel(edited, isNew: false))
        {
            // Die Filter-Reiter bleiben dem Tabulator (Reihenfolge per Drag & Drop).
            edited.FilterTabs = panel.FilterTabs;
            // Replacing the panel at the same index keeps its position in the list.
            panels[panels.IndexOf(panel)] = edited;
            host.ApplySettings();
        }
    }

    public void RemovePanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        // Removes every panel with that id; an unknown id changes nothing.
        host.Settings.FolderPanels().RemoveAll(p => p.Id == panelId);
    }
}
