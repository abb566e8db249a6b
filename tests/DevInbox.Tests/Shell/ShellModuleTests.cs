/*
 * Exercises the shell's modules and settings end to end against a real temporary folder. It covers
 * migrating an older settings file, reading the language, exporting and restoring settings and
 * feed lists, the provider registry keeping one provider per account, and the add, edit and remove
 * cycle every module shares. Most tests build a ShellUnderTest over a ShellFolder and then reload
 * through ShellUnderTest.LoadSettings, so the assertions check what reached disk rather than only
 * the in-memory objects.
 */
using System.Text.Json.Nodes;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Persistence;
using DevInbox.Providers.Demo;
using DevInbox.Providers.Jira;
using DevInbox.Providers.Todoist;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;

namespace DevInbox.Tests.Shell;

public sealed class ShellModuleTests
{
    [Fact]
    public void Settings_from_an_old_file_move_their_legacy_sections_into_the_lists_and_save()
    {
        using var folder = new ShellFolder();
        File.WriteAllText(folder.Paths.UserSettingsFile, """
            {
              "Theme": "Dark",
              "Jira": { "BaseUrl": "https://jira.example.com", "Auth": "Basic", "Username": "me",
                        "Panels": [ { "Id": "jira-old", "Name": "Mine", "Jql": "assignee = currentUser()" } ] },
              "Mail": { "Enabled": true, "Username": "me@example.com", "ImapHost": "imap.example.com", "ImapTls": "StartTls",
                        "Folders": [ "INBOX" ] },
              "Todoist": { "Enabled": true, "Panels": [ { "Id": "todo-old", "Name": "Tasks", "ProjectIds": [ "p1" ] } ] }
            }
            """);
        using var shell = new ShellUnderTest(folder.Paths);

        var current = shell.Settings.Current;
        // The one Jira section becomes one connection with id "jira", keeping its Basic auth.
        Assert.Equal(("jira", JiraAuth.Basic), (current.JiraConnections().Single().Id, current.JiraConnections()[0].Auth));
        Assert.Equal(("mail", TlsMode.StartTls), (current.MailAccounts().Single().Id, current.MailAccounts()[0].ImapTls));
        Assert.Equal((TodoistSettings.LegacyId, TodoistSettings.LegacyCredentialKey),
            (current.TodoistConnections().Single().Id, current.TodoistConnections()[0].CredentialManagerKey));
        Assert.Equal(["mail", "jira-old", "todo-old"], PanelCatalog.Build(shell.Modules, current, demo: false).Select(d => d.Id));

        // The migrated shape was written at once: no legacy key is left to migrate again.
        var saved = JsonNode.Parse(File.ReadAllText(folder.Paths.UserSettingsFile))!.AsObject();
        Assert.DoesNotContain(saved, p => p.Key is "Jira" or "Mail" or "Todoist");
        Assert.Contains(saved, p => p.Key == "JiraConnections");

        current.Theme = "Light";
        shell.Settings.Save();
        // A second load over the saved file must keep the panels and folders that migration
        // produced.
        var reloaded = ShellUnderTest.LoadSettings(folder.Paths, shell.Modules).Current;
        Assert.Equal("Light", reloaded.Theme);
        Assert.Equal("jira-old", reloaded.JiraConnections().Single().Panels.Single().Id);
        Assert.Equal(["INBOX"], reloaded.MailAccounts().Single().Folders);
    }

    [Theory]
    [InlineData("null")]
    [InlineData("[]")]
    public void A_settings_file_holding_no_object_has_no_language(string json)
    {
        using var folder = new ShellFolder();
        File.WriteAllText(folder.Paths.UserSettingsFile, json);

        Assert.Null(SettingsService.ReadLanguage(folder.Paths.UserSettingsFile));
    }

    [Fact]
    public void Exported_settings_and_layout_restore_elsewhere_while_a_settings_file_is_no_export()
    {
        using var folder = new ShellFolder();
        using var shell = new ShellUnderTest(folder.Paths);
        shell.Settings.Current.Theme = "Dark";
        shell.Settings.Current.FeedPanels().Add(new FeedPanelSettings { Id = "news", Name = "News" });
        shell.Settings.Save();
        // The export file sits in the first folder, and the restore goes to a second ShellFolder,
        // so the two share nothing but the exported text.
        var file = Path.Combine(folder.Path, SettingsTransfer.DefaultFileName);

        // The package bundles the settings with layout XML, a version string and a time stamp
        // taken from the fake clock.
        File.WriteAllText(file, SettingsTransfer.Export(shell.Settings.Current, "<LayoutRoot />", "1.2.3", shell.Time.GetUtcNow()));
        var package = SettingsTransfer.Read(File.ReadAllText(file));
        using var other = new ShellFolder("elsewhere");
        SettingsTransfer.Apply(package, other.Paths);

        var restored = ShellUnderTest.LoadSettings(other.Paths, shell.Modules).Current;
        Assert.Equal(("Dark", "Live"), (restored.Theme, restored.Profile));
        Assert.Equal("News", restored.FeedPanels().Single().Name);
        Assert.Equal("<LayoutRoot />", File.ReadAllText(other.Paths.LayoutFile));
        // Read refuses a plain settings file with InvalidDataException, so only an exported
        // package can be restored.
        Assert.Throws<InvalidDataException>(() => SettingsTransfer.Read(File.ReadAllText(folder.Paths.UserSettingsFile)));
    }

    [Fact]
    public void Feed_panels_go_out_as_OPML_and_come_back_as_panels()
    {
        using var folder = new ShellFolder();
        using var shell = new ShellUnderTest(folder.Paths);
        shell.Settings.Current.FeedPanels().AddRange(
        [
            new FeedPanelSettings { Name = "Dev", Feeds = [new() { Name = "Blog", Url = "https://blog.example.com/feed" }] },
            new FeedPanelSettings { Name = "Ops", Feeds = [new() { Name = "Status", Url = "https://status.example.com/rss" }] },
        ]);
        // The two uses below rely on position: index 1 exports and the first command imports, so
        // reordering the module's commands breaks this test.
        var commands = shell.Module(RssModule.ProviderId).Commands.ToList();
        shell.Dialogs.SaveFile = Path.Combine(folder.Path, "feeds.opml");
        // The fake save picker answers with this path, so the export writes there without a
        // window.
        commands[1].Execute(shell.Host);

        using var other = new ShellFolder("other");
        // A second shell over another folder plays the importing side.
        using var importer = new ShellUnderTest(other.Paths);
        importer.Dialogs.OpenFile = shell.Dialogs.SaveFile;
        importer.Module(RssModule.ProviderId).Commands.First().Execute(importer.Host);

        // Each exported panel comes back as one panel with one source per feed, in the original
        // order.
        var panels = importer.Module(RssModule.ProviderId).BuildPanels(importer.Settings.Current, demo: false).ToList();
        Assert.Equal(["Dev", "Ops"], panels.Select(p => p.Name));
        Assert.Equal(["https://blog.example.com/feed", "https://status.example.com/rss"], panels.Select(p => p.Sources.Single().Address));
        // Applied, so saved with the rest.
        Assert.Equal(2, ShellUnderTest.LoadSettings(other.Paths, importer.Modules).Current.FeedPanels().Count);
    }

    [Fact]
    public void Each_account_has_one_provider_kept_across_syncs_and_retired_with_the_account()
    {
        var time = new FakeTimeProvider();
        // Builds the container the way the program does: base services, then every public module's
        // registration, then the registry and its helpers.
        var services = new ServiceCollection().AddLogging()
            .AddSingleton<TimeProvider>(time)
            .AddSingleton<IStateStore>(new InMemoryStateStore())
            .AddSingleton<ICredentialStore>(new FakeCredentials());
        foreach (var register in ModuleCatalog.Public)
        {
            // An empty configuration and IsDemo false, so the modules register their live
            // providers.
            register(services, new ModuleContext(new ConfigurationBuilder().Build(), IsDemo: false));
        }

        services.AddSingleton<AccountProviders>().AddSingleton(new ShellProfile(false)).AddSingleton<ProviderRegistry>();
        using var container = services.BuildServiceProvider();
        var registry = container.GetRequiredService<ProviderRegistry>();
        var settings = new UserSettings();
        settings.JiraConnections().AddRange([new JiraSettings { Id = "a", BaseUrl = "https://a.example.com" }, new JiraSettings { Id = "b", BaseUrl = "https://b.example.com" }]);
        settings.TodoistConnections().Add(new TodoistSettings { Id = "t", Enabled = true });

        registry.Apply(settings);
        var (a, b) = (registry.Find("jira", "a"), registry.Find("jira", "b"));
        Assert.IsType<JiraProvider>(a);
        Assert.NotSame(a, b);
        Assert.IsType<TodoistProvider>(registry.Find("todoist", "t"));

        // Removing connection b and reapplying keeps a's instance (Assert.Same) and retires b, so
        // Find returns null for it.
        settings.JiraConnections().RemoveAll(c => c.Id == "b");
        registry.Apply(settings);
        Assert.Same(a, registry.Find("jira", "a"));
        Assert.Null(registry.Find("jira", "b"));

        // The demo's singletons: panels carrying an account id resolve to them, and their change events come
        // through the registry with the provider as sender.
        var store = new DemoDataStore(time);
        var (mail, feeds, todoist) = (new DemoMailProvider(store), new DemoFeedProvider(store), new DemoTodoistProvider(store));
        // A registry with a demo profile, handed the demo providers as singletons.
        var demo = new ProviderRegistry([mail, feeds, todoist], container.GetRequiredService<AccountProviders>(), new ShellProfile(true));
        var raised = new List<(object? Sender, string? PanelId)>();
        demo.SourcesChanged += (sender, e) => raised.Add((sender, e.PanelId));
        demo.Apply(settings);
        // Find for the demo mail panel id returns the singleton mail provider itself.
        Assert.Same(mail, demo.Find(DemoMailProvider.ProviderId, DemoCatalog.MailPanelId));

        // One simulator tick yields exactly one SourcesChanged, sent by the mail provider for the
        // mail panel.
        new DemoSimulator(store, time, mail, feeds, todoist).Tick();
        var (sender, panelId) = Assert.Single(raised);
        Assert.Same(mail, sender);
        Assert.Equal(DemoCatalog.MailPanelId, panelId);
    }

    /// <summary>
    /// The bool says whether the module keeps separate connections. The test below uses it to
    /// expect accounts with an id and one credential to delete after a cancelled add.
    /// </summary>
    public static TheoryData<string, bool> ModuleKinds => new()
    {
        { ImapModule.ProviderId, false }, { "outlook", false }, { RssModule.ProviderId, false }, { "calendar", false },
        { "bookmarks", false }, { "folder", false }, { "stockticker", false },
        { JiraModule.ProviderId, true }, { "github", true }, { "glitchtip", true }, { TodoistModule.ProviderId, true },
    };

    [Theory]
    [MemberData(nameof(ModuleKinds))]
    public void A_panel_is_added_edited_and_removed_with_its_connection_and_a_cancelled_add_leaves_nothing(string moduleId, bool hasConnection)
    {
        using var folder = new ShellFolder();
        using var shell = new ShellUnderTest(folder.Paths);
        var module = shell.Module(moduleId);
        var settings = shell.Settings.Current;
        // Rebuilds from the current settings on each call, so it reflects the latest add, edit or
        // removal.
        List<PanelDefinition> Panels() => [.. module.BuildPanels(settings, demo: false)];

        // Two adds give two panels (two IMAP accounts no longer collide), saved with the settings.
        module.Add(null, shell.Host);
        module.Add(null, shell.Host);
        Assert.Equal(2, Panels().Select(p => p.Id).Distinct().Count());
        // A fresh SettingsService shows both adds were saved without an explicit Save call.
        Assert.Equal(2, module.BuildPanels(ShellUnderTest.LoadSettings(folder.Paths, shell.Modules).Current, demo: false).Count());
        Assert.NotNull(module.FilterTabsOf(settings, Panels()[0].Id));
        // Connection modules report one account with an id per add, two in all, while the others
        // report none.
        Assert.Equal(hasConnection ? 2 : 0, module.DataSource(settings)!.Accounts.Count(a => a.Id is not null));

        // From here the fake panel and account dialogs set this name.
        shell.Dialogs.Rename = "Renamed";
        module.EditPanel(Panels()[0].Id, shell.Host);
        Assert.Equal("Renamed", Panels()[0].Name);

        // The keys are captured before removal, because CredentialKeys lists none once the panels
        // are gone.
        var keys = module.CredentialKeys(settings).ToList();
        foreach (var panel in Panels())
        {
            module.RemovePanel(panel.Id, shell.Host);
        }

        Assert.Empty(Panels());
        Assert.Empty(module.CredentialKeys(settings));
        // Removing the last panels deleted every credential key the module had listed.
        Assert.All(keys, key => Assert.Contains(key, shell.Credentials.Deleted));

        shell.Credentials.Deleted.Clear();
        // A cancelled add: panel and account dialogs answer false, while connection dialogs still
        // accept.
        shell.Dialogs.Accept = false;
        module.Add(null, shell.Host);
        Assert.Empty(Panels());
        Assert.Empty(module.CredentialKeys(settings));
        // Connection modules delete exactly one credential on the cancelled add; the others delete
        // none.
        Assert.Equal(hasConnection ? 1 : 0, shell.Credentials.Deleted.Count);
    }
}
