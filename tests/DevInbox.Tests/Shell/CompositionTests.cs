using DevInbox.Core.Abstractions;
using DevInbox.Providers.Demo;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DevInbox.Tests.Shell;

/// <summary>The container as the App builds it (jobs 1 and 2), for a live and for a demo profile.</summary>
public sealed class CompositionTests
{
    // One panel of every module; the account modules with a connection each.
    private const string LiveSettings = """
        {
          "GitHubConnections": [{ "Id": "gh", "Panels": [{ "Id": "gh-p", "Type": "ReviewRequested" }] }],
          "GlitchTipConnections": [{ "Id": "gt", "BaseUrl": "https://glitchtip.test", "Organization": "o", "Panels": [{ "Id": "gt-p" }] }],
          "JiraConnections": [{ "Id": "ji", "BaseUrl": "https://jira.test", "Panels": [{ "Id": "ji-p", "Jql": "project = X" }] }],
          "TodoistConnections": [{ "Id": "td", "Enabled": true, "Panels": [{ "Id": "td-p", "ProjectIds": ["1"] }] }],
          "MailAccounts": [{ "Id": "mail-1", "Enabled": true, "Username": "u", "ImapHost": "imap.test", "Folders": ["INBOX"] }],
          "OutlookMailboxes": [{ "Id": "ol", "Mailbox": "", "Folders": ["Inbox"] }],
          "FeedPanels": [{ "Id": "feed", "Feeds": [{ "Url": "https://feed.test/rss" }] }],
          "CalendarPanels": [{ "Id": "cal" }],
          "FolderPanels": [{ "Id": "folder" }],
          "BookmarkPanels": [{ "Id": "bm" }],
          "StockTickerPanels": [{ "Id": "st", "Symbols": ["MSFT"] }]
        }
        """;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Container_builds_and_every_panel_gets_a_provider(bool demo)
    {
        using var folder = new ShellFolder();
        var paths = folder.Paths;
        if (!demo)
        {
            File.WriteAllText(paths.UserSettingsFile, LiveSettings);
        }

        var services = new ServiceCollection()
            .AddShellServices(new ConfigurationBuilder().Build(), new ShellProfile(demo), paths)
            .AddSingleton<ICredentialStore, FakeCredentials>()
            .AddSingleton<IDialogService, FakeDialogs>();
        // Disposed as App disposes it on close: the IMAP provider behind the mail account test is only IAsyncDisposable.
        await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });

        Assert.NotNull(provider.GetRequiredService<MainViewModel>());
        _ = provider.GetService<IMailAccountTester>(); // as the mail account dialog resolves it
        var modules = provider.GetServices<ISourceModule>().ToList();
        Assert.Equal(ModuleCatalog.Public.Count, modules.Count);
        var settings = provider.GetRequiredService<ISettingsService>().Current;
        var registry = provider.GetRequiredService<IProviderRegistry>();
        registry.Apply(settings);

        var panels = PanelCatalog.Build(modules, settings, demo);
        Assert.All(panels, p => Assert.NotNull(registry.Resolve(p)));
        if (demo)
        {
            // The modules seed their demo panels on the demo providers, which the simulator feeds.
            Assert.Superset(
                new HashSet<string> { "demo-mail", "demo-feed", "demo-jira", "demo-todoist", "demo-calendar" },
                panels.Select(p => p.ProviderId).ToHashSet());
            Assert.NotNull(provider.GetRequiredService<DemoSimulator>());
            // The demo's timer starts out with the catalog's session history.
            Assert.Equal(DemoCatalog.JiraSessions.Count, provider.GetRequiredService<TimeTracker>().Stopped.Count);
        }
        else
        {
            Assert.Empty(provider.GetRequiredService<TimeTracker>().Stopped);
            // Every module's panel, the account ones on a provider of their own.
            Assert.Equal(modules.Select(m => m.Id).Order(), panels.Select(p => p.ModuleId).Distinct().Order());
        }
    }
}
