using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Persistence;
using DevInbox.Core.Tracking;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;

namespace DevInbox.Tests.Shell;

/// <summary>
/// Every dialog the modules and the main view model open: accepts (or cancels) and fills in what a user would type.
/// </summary>
internal sealed class FakeDialogs : IMailDialogs, IOutlookDialogs, IFeedDialogs, ICalendarDialogs, IBookmarkDialogs,
    IFolderDialogs, IStockTickerDialogs, IJiraDialogs, IGitHubDialogs, IGlitchTipDialogs, ITodoistDialogs, IDialogService
{
    private int _count;

    /// <summary>What the panel (or account) dialogs answer; connection dialogs always accept.</summary>
    public bool Accept { get; set; } = true;

    /// <summary>The name the next panel dialog sets, if any.</summary>
    public string? Rename { get; set; }

    public string? OpenFile { get; set; }
    public string? SaveFile { get; set; }

    public bool EditAccount(MailSettings mail)
    {
        mail.Username = $"user{++_count}@example.com";
        mail.Name = Rename ?? mail.Name;
        return Accept;
    }

    public bool EditMailbox(OutlookSettings mailbox, bool isNew)
    {
        mailbox.Mailbox = "me@example.com";
        mailbox.Name = Rename ?? mailbox.Name;
        return Accept;
    }

    public bool EditPanel(FeedPanelSettings panel, bool isNew) => Named(() => panel.Name = Rename!);
    public bool EditPanel(CalendarPanelSettings panel, bool isNew) => Named(() => panel.Name = Rename!);
    public bool EditPanel(BookmarkPanelSettings panel, bool isNew) => Named(() => panel.Name = Rename!);
    public bool EditPanel(FolderPanelSettings panel, bool isNew) => Named(() => panel.Name = Rename!);
    public bool EditPanel(StockTickerPanelSettings panel, bool isNew) => Named(() => panel.Name = Rename!);

    public bool EditConnection(JiraSettings jira)
    {
        jira.BaseUrl = "https://jira.example.com";
        return true;
    }

    public bool EditPanel(JiraPanelSettings panel, string connectionId, bool isNew)
    {
        panel.Jql = "assignee = currentUser()";
        return Named(() => panel.Name = Rename!);
    }

    public bool EditConnection(GitHubSettings github) => true;
    public bool EditPanel(GitHubPanelSettings panel, string connectionId, bool isNew) => Named(() => panel.Name = Rename!);

    public bool EditConnection(GlitchTipSettings glitchTip)
    {
        glitchTip.BaseUrl = "https://glitchtip.example.com";
        glitchTip.Organization = "acme";
        return true;
    }

    public bool EditPanel(GlitchTipPanelSettings panel, string connectionId, bool isNew) => Named(() => panel.Name = Rename!);

    public bool EditConnection(TodoistSettings account)
    {
        account.Enabled = true;
        return true;
    }

    public bool EditPanel(TodoistPanelSettings panel, TodoistSettings account, bool isNew) => Named(() => panel.Name = Rename!);

    private bool Named(Action rename)
    {
        if (Rename is not null)
        {
            rename();
        }

        return Accept;
    }

    public string? PickOpenFile(string filter) => OpenFile;
    public string? PickSaveFile(string filter, string defaultName) => SaveFile;
    public bool Confirm(string message) => true;
    public void ShowError(string message) => throw new InvalidOperationException(message);
    public DataSourcePick? PickDataSource(IReadOnlyList<DataSourceChoice> choices) => throw new NotSupportedException();
    public void BookTime(WorklogDialogViewModel worklogs) => throw new NotSupportedException();
    public void ShowTimeStats(TimeStatsViewModel stats) => throw new NotSupportedException();
    public bool EditSettings(UserSettings settings) => throw new NotSupportedException();
    public FilterTabSettings? EditFilterTab(FilterSchema schema, IReadOnlyList<SourceRef> sources, FilterTabSettings tab) => throw new NotSupportedException();
    public void ShowAbout() => throw new NotSupportedException();
    public string? PickFolder(string? initialFolder) => throw new NotSupportedException();
}

/// <summary>Secrets in memory; remembers what was deleted.</summary>
internal sealed class FakeCredentials : ICredentialStore
{
    private readonly Dictionary<string, string> _secrets = [];

    public List<string> Deleted { get; } = [];

    public string? GetPassword(string key) => _secrets.GetValueOrDefault(key);
    public void SetPassword(string key, string userName, string password) => _secrets[key] = password;

    public void Delete(string key)
    {
        Deleted.Add(key);
        _secrets.Remove(key);
    }
}

internal sealed class FakeLaunchers : IBrowserLauncher, IFileLauncher
{
    public void Open(string path) => throw new NotSupportedException();
    public void ShowInFolder(string path) => throw new NotSupportedException();
}

/// <summary>A folder of its own for one test, gone afterwards.</summary>
internal sealed class ShellFolder : IDisposable
{
    public ShellFolder(string name = "root")
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "devinbox-shell-" + Guid.NewGuid().ToString("N"), name);
        Paths = new AppPaths(Path);
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }
    public AppPaths Paths { get; }

    public void Dispose() => Directory.Delete(System.IO.Path.GetDirectoryName(Path)!, recursive: true);
}

/// <summary>
/// The shell as the program joins it, minus the windows: the real modules (in catalog order) over fake dialogs,
/// the settings service on a folder, and the main view model as the modules' host. Its provider registry builds
/// no providers, so no panel starts refreshing against the network.
/// </summary>
internal sealed class ShellUnderTest : IDisposable
{
    public ShellUnderTest(AppPaths paths)
    {
        Modules =
        [
            new ImapModule(Dialogs, Options.Create(new MailDefaults())),
            new OutlookModule(Dialogs, Options.Create(new OutlookDefaults())),
            new RssModule(Dialogs, Options.Create(new FeedDefaults())),
            new CalendarModule(Dialogs, Credentials),
            new BookmarkModule(Dialogs),
            new FolderModule(Dialogs),
            new StockTickerModule(Dialogs),
            new JiraModule(Dialogs, Options.Create(new JiraDefaults())),
            new GitHubModule(Dialogs, Options.Create(new GitHubDefaults())),
            new GlitchTipModule(Dialogs, Options.Create(new GlitchTipDefaults())),
            new TodoistModule(Dialogs),
        ];
        Settings = LoadSettings(paths, Modules);
        var profile = new ShellProfile(false);
        var registry = new ProviderRegistry([], new AccountProviders(new ServiceCollection().BuildServiceProvider(), []), profile);
        var state = new InMemoryStateStore();
        Host = new MainViewModel(Settings, Modules, registry, new SeenItemTracker(state), Time, NullLoggerFactory.Instance,
            Dialogs, Launchers, Launchers, new TempFileManager(paths, Launchers), Options.Create(new AppOptions()), Credentials,
            new TimeTracker(state, Time));
    }

    public FakeDialogs Dialogs { get; } = new();
    public FakeCredentials Credentials { get; } = new();
    public FakeLaunchers Launchers { get; } = new();
    public FakeTimeProvider Time { get; } = new(new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.Zero));
    public IReadOnlyList<ISourceModule> Modules { get; }
    public SettingsService Settings { get; }
    public MainViewModel Host { get; }

    public ISourceModule Module(string id) => Modules.Single(m => m.Id == id);

    public static SettingsService LoadSettings(AppPaths paths, IEnumerable<ISourceModule> modules, bool demo = false) =>
        new(paths, Options.Create(new AppOptions()), new ShellProfile(demo), modules, NullLogger<SettingsService>.Instance);

    public void Dispose() => Host.Dispose();
}
