/*
 * Wires the bookmarks source into the shell. It registers its services, seeds a demo panel, turns
 * each stored bookmark panel into a web-page panel definition, and runs the add, edit and remove
 * flows against the bookmark panel list in the user settings. Add and EditPanel go through the
 * bookmark dialog and call ApplySettings on the host only when the dialog is confirmed.
 */
using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Core.Persistence;
using DevInbox.Core.Text;
using DevInbox.Providers.Bookmarks;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DevInbox.Shell.Modules;

/// <summary>The bookmarks module.</summary>
public sealed class BookmarkModule(IBookmarkDialogs dialogs) : ISourceModule
{
    /// <summary>The ID of the demo bookmarks panel.</summary>
    public const string DemoPanelId = "demo-bookmarks";

    public string Id => "bookmarks";

    public static void Register(IServiceCollection services, ModuleContext context)
    {
        services.AddSingleton<IBookmarkDialogs, BookmarkDialogs>();
        services.AddSingleton<ISourceModule, BookmarkModule>();
        // BookmarkProvider is registered directly as a single source provider, with no per-account
        // instances.
        services.AddSingleton<ISourceProvider, BookmarkProvider>();
    }

    public void EnsureDemoSettings(UserSettings settings)
    {
        List<BookmarkPanelSettings> panels = settings.BookmarkPanels();
        // The demo panel is added only when no panel has the demo ID, so an existing demo panel
        // keeps any changes the user made to it.
        if (panels.Exists(p => p.Id == DemoPanelId))
        {
            return;
        }

        panels.Add(new BookmarkPanelSettings
        {
            Id = DemoPanelId,
            Name = UiText.Pick("Lesezeichen", "Bookmarks"),
            Items =
            [
                BookmarkNode.Folder(UiText.Pick("Dokumentation", "Documentation"),
                [
                    BookmarkNode.Link(".NET API Browser", "https://learn.microsoft.com/dotnet/api/"),
                    BookmarkNode.Link("WPF", "https://learn.microsoft.com/dotnet/desktop/wpf/"),
                    BookmarkNode.Folder(UiText.Pick("Bibliotheken", "Libraries"),
                    [
                        BookmarkNode.Link("MailKit", "https://github.com/jstedfast/MailKit"),
                        BookmarkNode.Link("AvalonDock", "https://github.com/Dirkster99/AvalonDock"),
                    ]),
                ]),

                BookmarkNode.Folder(UiText.Pick("Werkzeuge", "Tools"),
                [
                    BookmarkNode.Link("regex101", "https://regex101.com/"),
                    BookmarkNode.Link("crontab.guru", "https://crontab.guru/"),
                ]),

                BookmarkNode.Link("Dev Inbox", "https://product-site.example/"),
            ],
        });
    }

    /// <summary>
    /// Every panel uses this module's ID as its provider ID whether or not demo is set. Each panel
    /// refreshes hourly and keeps an unlimited number of items. False goes in the two positions
    /// where CalendarModule passes its FlashTaskbar and Notifications values.
    /// </summary>
    public IEnumerable<PanelDefinition> BuildPanels(UserSettings settings, bool demo)
        => settings.BookmarkPanels().Select(panel => new PanelDefinition(
            panel.Id,
            panel.Name,
            ProviderKind.Bookmark,
            Id,
            panel.Sources(),
            TimeSpan.FromHours(1),
            int.MaxValue,
            false,
            false,
            FeedDisplay.WebPage));

    /// <summary>
    /// Returns null when no bookmark panel has the given ID.
    /// </summary>
    public List<FilterTabSettings>? FilterTabsOf(UserSettings settings, string panelId) => settings.BookmarkPanels().Find(p => p.Id == panelId)?.FilterTabs;

    /// <summary>
    /// The source-picker's own entry for bookmarks — there are no accounts, so no manage
    /// action is offered.
    /// </summary>
    public DataSourceChoice DataSource(UserSettings settings) => new(
        Id,
        "\uE8A4",
        L.T("DataSource_Bookmarks"),
        L.T("DataSource_BookmarksHint"),
        [],
        null);

    /// <summary>
    /// accountId is not used, because bookmark panels belong to no account.
    /// </summary>
    public void Add(string? accountId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        BookmarkPanelSettings panel = new() { Name = L.T("BookmarkPanel_DefaultName") };
        // A cancelled dialog returns before anything is added, so the settings stay untouched.
        if (!dialogs.EditPanel(panel, true))
        {
            return;
        }

        host.Settings.BookmarkPanels().Add(panel);
        host.ApplySettings();
    }

    public void EditPanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        List<BookmarkPanelSettings> panels = host.Settings.BookmarkPanels();
        BookmarkPanelSettings? original = panels.Find(p => p.Id == panelId);
        if (original is null)
        {
            return;
        }

        // The dialog edits a clone, so cancelling leaves the stored panel exactly as it was.
        BookmarkPanelSettings edited = SettingsService.Clone(original);
        if (!dialogs.EditPanel(edited, false))
        {
            return;
        }

        // Filter tabs are taken from the original, so any change the dialog made to them is
        // discarded.
        edited.FilterTabs = original.FilterTabs;
        // Replacing the panel at the original's index keeps its place in the list.
        panels[panels.IndexOf(original)] = edited;
        host.ApplySettings();
    }

    public void RemovePanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Removes every panel with this ID, so duplicates are removed as well.
        host.Settings.BookmarkPanels().RemoveAll(p => p.Id == panelId);
    }
}
