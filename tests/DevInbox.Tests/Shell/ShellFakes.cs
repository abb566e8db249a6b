/*
 * Supplies the test doubles and the assembled shell that the shell tests build on. FakeDialogs
 * answers every dialog with fixed values and records what it was asked or shown. FakeCredentials
 * and FakeLaunchers keep secrets and opened paths in memory for assertions. ShellFolder gives a
 * test a throwaway directory with its AppPaths, and ShellUnderTest joins the real modules, a
 * SettingsService over that folder and a MainViewModel around these fakes. The fakes are property
 * initializers, which run before ShellUnderTest's constructor body, so the modules built there
 * already receive live Dialogs and Credentials instances.
 */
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

    /// <summary>
    /// Returned unchanged by PickOpenFile, PickSaveFile and PickFolder, whatever filter, default
    /// name or starting folder is passed; leaving one null makes that picker answer as if
    /// cancelled.
    /// </summary>
    public string? OpenFile { get; set; }
    public string? SaveFile { get; set; }
    public string? Folder { get; set; }

    /// <summary>What Confirm answers; every question asked is kept.</summary>
    public bool ConfirmAnswer { get; set; } = true;
    public List<string> Asked { get; } = [];

    /// <summary>The source picker's answer; the choices it was offered.</summary>
    public DataSourcePick? Pick { get; set; }
    /// <summary>
    /// Replaced on every PickDataSource call, so it holds only the latest list offered.
    /// </summary>
    public IReadOnlyList<DataSourceChoice> Offered { get; private set; } = [];

    /// <summary>The settings dialog and the filter tab dialog: null cancels.</summary>
    public Func<UserSettings, bool>? SettingsDialog { get; set; }
    public Func<FilterTabSettings, FilterTabSettings?>? TabDialog { get; set; }

    /// <summary>The last worklog and statistics shown, and the connections edited.</summary>
    public WorklogDialogViewModel? Worklog { get; private set; }
    public TimeStatsViewModel? Stats { get; private set; }
    public List<object> EditedConnections { get; } = [];

    public bool EditAccount(MailSettings mail)
    {
        mail.Username = $"user{++_count}@example.com";
        // The name is changed only when Rename is set, and even when Accept is false.
        mail.Name = Rename ?? mail.Name;
        return Accept;
    }

    public bool EditMailbox(OutlookSettings mailbox, bool isNew)
    {
        // Every mailbox gets the same address, whether isNew is true or false.
        mailbox.Mailbox = "me@example.com";
        mailbox.Name = Rename ?? mailbox.Name;
        return Accept;
    }

    /// <summary>
    /// Rename! never reaches the setter as null, because Named runs the lambda only after checking
    /// that Rename has a value.
    /// </summary>
    public bool EditPanel(FeedPanelSettings panel, bool isNew) => Named(() => panel.Name = Rename!);
    public bool EditPanel(CalendarPanelSettings panel, bool isNew) => Named(() => panel.Name = Rename!);
    public bool EditPanel(BookmarkPanelSettings panel, bool isNew) => Named(() => panel.Name = Rename!);
    public bool EditPanel(FolderPanelSettings panel, bool isNew) => Named(() => panel.Name = Rename!);
    public bool EditPanel(StockTickerPanelSettings panel, bool isNew) => Named(() => panel.Name = Rename!);

    public bool EditConnection(JiraSettings jira)
    {
        // Connection dialogs answer true regardless of Accept; they only fill in the fields shown,
        // so a cancelled panel add still leaves an accepted connection behind.
        jira.BaseUrl = "https://jira.example.com";
        return true;
    }

    public bool EditPanel(JiraPanelSettings panel, string connectionId, bool isNew)
    {
        // The query is written before Named runs, so a Jira panel gets it even when Accept is
        // false or no rename is set.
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
        // The account object itself is kept, so a test can compare by reference; Enabled is forced
        // on before accepting.
        EditedConnections.Add(account);
        account.Enabled = true;
        return true;
    }

    public bool EditPanel(TodoistPanelSettings panel, TodoistSettings account, bool isNew) => Named(() => panel.Name = Rename!);

    /// <summary>
    /// Shared tail of the panel dialogs. It applies the caller's rename when Rename has a value and
    /// then answers with Accept. The rename happens even on a cancel, so a cancelled dialog can
    /// still have changed the object it was handed.
    /// </summary>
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
    public bool Confirm(string message)
    {
        Asked.Add(message);
        return ConfirmAnswer;
    }

    /// <summary>
    /// Turns any error the code under test reports into an exception, so the test fails with that
    /// message instead of passing unnoticed.
    /// </summary>
    public void ShowError(string message) => throw new InvalidOperationException(message);

    public DataSourcePick? PickDataSource(IReadOnlyList<DataSourceChoice> choices)
    {
        Offered = choices;
        return Pick;
    }

    public void BookTime(WorklogDialogViewModel worklogs) => Worklog = worklogs;
    public void ShowTimeStats(TimeStatsViewModel stats) => Stats = stats;
    /// <summary>
    /// With no delegate set, EditSettings answers false and EditFilterTab answers null, so both
    /// dialogs count as cancelled.
    /// </summary>
    public bool EditSettings(UserSettings settings) => SettingsDialog?.Invoke(settings) ?? false;
    /// <summary>
    /// Schema and sources are ignored; only the tab reaches TabDialog.
    /// </summary>
    public FilterTabSettings? EditFilterTab(FilterSchema schema, IReadOnlyList<SourceRef> sources, FilterTabSettings tab) => TabDialog?.Invoke(tab);
    public void ShowAbout() => throw new NotSupportedException();
    public string? PickFolder(string? initialFolder) => Folder;
}

/// <summary>Secrets in memory; remembers what was deleted.</summary>
internal sealed class FakeCredentials : ICredentialStore
{
    /// <summary>
    /// Keyed by credential key. The user name given to SetPassword is dropped, and a second
    /// SetPassword for the same key overwrites the password.
    /// </summary>
    private readonly Dictionary<string, string> _secrets = [];

    public List<string> Deleted { get; } = [];

    /// <summary>
    /// GetValueOrDefault yields null for an unknown key.
    /// </summary>
    public string? GetPassword(string key) => _secrets.GetValueOrDefault(key);
    public void SetPassword(string key, string userName, string password) => _secrets[key] = password;

    public void Delete(string key)
    {
        // Every Delete is logged, including keys that were never stored, so a test can check that
        // a removal was attempted.
        Deleted.Add(key);
        _secrets.Remove(key);
    }
}

/// <summary>Remembers what the browser or the system was asked to open.</summary>
internal sealed class FakeLaunchers : IBrowserLauncher, IFileLauncher
{
    /// <summary>
    /// Both interfaces write into one list; ShowInFolder entries carry a "folder:" prefix to tell
    /// them apart from plain opens.
    /// </summary>
    public List<string> Opened { get; } = [];

    public void Open(string path) => Opened.Add(path);
    public void ShowInFolder(string path) => Opened.Add("folder:" + path);
}

/// <summary>A folder of its own for one test, gone afterwards.</summary>
internal sealed class ShellFolder : IDisposable
{
    public ShellFolder(string name = "root")
    {
        // Path is the temp folder, then a devinbox-shell-<guid> folder, then name. The GUID keeps
        // instances apart, and the name lets a second folder in one test be recognised.
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "devinbox-shell-" + Guid.NewGuid().ToString("N"), name);
        Paths = new AppPaths(Path);
        // CreateDirectory also creates the GUID parent on the way.
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }
    public AppPaths Paths { get; }

    /// <summary>
    /// Deletes the GUID parent rather than Path, so everything the test wrote there goes, Path
    /// included.
    /// </summary>
    public void Dispose() => Directory.Delete(System.IO.Path.GetDirectoryName(Path)!, recursive: true);
}

/// <summary>
/// The shell as the program joins it, minus the windows: the real modules (in catalog order) over fake dialogs,
/// the settings service on a folder, and the main view model as the modules' host. Its provider registry holds
/// the given singleton providers and builds account providers from <paramref name="services"/> (none by default),
/// so no panel refreshes against the network.
/// </summary>
internal sealed class ShellUnderTest : IDisposable
{
    public ShellUnderTest(AppPaths paths, bool demo = false, Func<ShellUnderTest, IEnumerable<ISourceProvider>>? providers = null,
        Func<ShellUnderTest, IServiceProvider>? services = null)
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
        Paths = paths;
        // Runs after Modules is set because SettingsService receives the modules; loading an older
        // file may migrate it and rewrite it in the folder.
        Settings = LoadSettings(paths, Modules, demo);
        var profile = new ShellProfile(demo);
        // The factory receives this half-built shell. Its initialized properties (State, Time,
        // Dialogs, Credentials, Settings) are usable, but Host is still null at this point.
        Providers = [.. providers?.Invoke(this) ?? []];
        // Without services, the empty container is paired with an empty module list, so nothing is
        // ever resolved from it.
        var registry = new ProviderRegistry(Providers, services is null
            ? new AccountProviders(new ServiceCollection().BuildServiceProvider(), [])
            : new AccountProviders(services(this), Modules), profile);
        // Launchers is passed as both browser and file launcher, and TempFileManager gets it too,
        // so every open lands in one Opened list. SeenItemTracker and TimeTracker share the same
        // in-memory State.
        Host = new MainViewModel(Settings, Modules, registry, new SeenItemTracker(State), Time, NullLoggerFactory.Instance,
            Dialogs, Launchers, Launchers, new TempFileManager(paths, Launchers), Options.Create(new AppOptions()), Credentials,
            new TimeTracker(State, Time));
    }

    public AppPaths Paths { get; }
    public InMemoryStateStore State { get; } = new();
    public IReadOnlyList<ISourceProvider> Providers { get; }

    public FakeDialogs Dialogs { get; } = new();
    public FakeCredentials Credentials { get; } = new();
    public FakeLaunchers Launchers { get; } = new();
    /// <summary>
    /// A fixed start instant so that anything time-dependent in the view model gives the same
    /// result on every run.
    /// </summary>
    public FakeTimeProvider Time { get; } = new(new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.Zero));
    public IReadOnlyList<ISourceModule> Modules { get; }
    public SettingsService Settings { get; }
    public MainViewModel Host { get; }

    /// <summary>
    /// Single throws when no module, or more than one, has the id.
    /// </summary>
    public ISourceModule Module(string id) => Modules.Single(m => m.Id == id);

    /// <summary>
    /// Static, so a test can build a fresh SettingsService over the same folder and read back what
    /// was saved, apart from the live instance.
    /// </summary>
    public static SettingsService LoadSettings(AppPaths paths, IEnumerable<ISourceModule> modules, bool demo = false) =>
        new(paths, Options.Create(new AppOptions()), new ShellProfile(demo), modules, NullLogger<SettingsService>.Instance);

    /// <summary>
    /// Disposes only the host; the folder belongs to the caller's ShellFolder.
    /// </summary>
    public void Dispose() => Host.Dispose();
}
