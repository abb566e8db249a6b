/*
 * Adds IMAP mail accounts to the host: it registers their services, moves the old single-mailbox
 * section into the account list, and builds one panel per configured account. Each mail account
 * doubles as its panel, so a panel id is the account id, and Add, EditPanel and RemovePanel change
 * the account list returned by MailAccounts in place. SyncAccounts keeps one ImapProvider per
 * configured account and disposes the provider of an account that is gone. ToImapOptions is shared
 * by the provider configuration and by ImapAccountTester, so both connect with the same settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Text;
using DevInbox.Providers.Imap;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DevInbox.Shell.Modules;

/// <summary>IMAP mail sources for the host.</summary>
public sealed class ImapModule : ISourceModule
{
    public const string ProviderId = "imap";
    /// <summary>
    /// Serves both as the key of the migrated section and as the display name of the demo account.
    /// </summary>
    private const string LegacySection = "Mail";

    private readonly IMailDialogs _dialogs;
    private readonly MailDefaults _defaults;

    public ImapModule(IMailDialogs dialogs, Microsoft.Extensions.Options.IOptions<MailDefaults> options)
    {
        _dialogs = dialogs;
        _defaults = options.Value;
    }

    public string Id => ProviderId;

    /// <summary>
    /// The module and its dialogs are registered even in demo mode. The MailKit factory, the
    /// provider and the tester are registered only outside demo mode.
    /// </summary>
    public static void Register(IServiceCollection services, ModuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        services.Configure<MailDefaults>(context.Configuration.GetSection("DevInbox:Mail"));
        services.AddSingleton<IMailDialogs, MailDialogs>();
        services.AddSingleton<ISourceModule, ImapModule>();

        if (context.IsDemo)
        {
            return;
        }

        services.AddSingleton<IMailConnectionFactory, MailKitConnectionFactory>();
        services.AddSingleton<ImapProvider>();
        services.AddSingleton<IMailAccountTester, ImapAccountTester>();
    }

    /// <summary>The old single <c>DevInbox:Mail</c> object became one account in the account
    /// list; its key doubles as the mail panel's id, so configured panels keep pointing at it.</summary>
    public bool MigrateSettings(UserSettings settings)
    {
        // A null result means there is no legacy section to migrate, so the method reports no
        // change.
        var legacy = settings.TakeSection<MailSettings>(LegacySection);
        if (legacy is null)
        {
            return false;
        }

        var accounts = settings.MailAccounts();
        // The legacy object is kept only if it is configured and no account already has the id
        // "mail". Otherwise it is dropped, but the method still returns true because a section was
        // taken.
        if (legacy.IsConfigured && accounts.TrueForAll(m => m.Id != "mail"))
        {
            legacy.Id = "mail";
            accounts.Insert(0, legacy);
        }

        return true;
    }

    /// <summary>
    /// Forces the account list into its demo state each time it is called: exactly one account with
    /// the id "demo-mail", with its fields overwritten. An existing demo account is reused, so its
    /// filter tabs survive.
    /// </summary>
    public void EnsureDemoSettings(UserSettings settings)
    {
        var accounts = settings.MailAccounts();
        var demo = settings.MailAccountOf("demo-mail")
            ?? new MailSettings { Id = "demo-mail", Name = LegacySection };
        if (!accounts.Contains(demo))
        {
            accounts.Insert(0, demo);
        }

        accounts.RemoveAll(m => m.Id != "demo-mail"); // drop a stale real mailbox from an old demo config
        demo.Enabled = true;
        demo.Username = "demo@example.com";
        demo.ImapHost = "demo.invalid";
        demo.Folders = ["INBOX"];
        var unread = UiText.Pick("Ungelesen", "Unread");
        // Default tabs are seeded only when the list is empty, so any tabs the user added are
        // kept.
        if (demo.FilterTabs.Count == 0)
        {
            demo.FilterTabs.Add(new FilterTabSettings { Name = unread, Filter = new FilterDefinition { UnreadOnly = true } });
            demo.FilterTabs.Add(new FilterTabSettings { Name = "Build", Filter = new FilterDefinition { SubjectContains = "Build" } });
        }
        else
        {
            // tabs persist their names — give the unread tab the current language's name
            var unreadTab = demo.FilterTabs.Find(t => t.Name is "Ungelesen" or "Unread");
            if (unreadTab is not null)
            {
                unreadTab.Name = unread;
            }
        }
    }

    public IEnumerable<Settings.PanelDefinition> BuildPanels(UserSettings settings, bool demo)
    {
        return settings.MailAccounts()
            .Where(m => m.IsConfigured)
            .Select(mail => new Settings.PanelDefinition(
                mail.Id,
                mail.DisplayName,
                DevInbox.Core.Models.ProviderKind.Message,
                ProviderId: demo ? "demo-mail" : ProviderId,
                Sources: [.. mail.Folders.Select(f => new DevInbox.Core.Models.SourceRef(f, f, f))],
                RefreshInterval: TimeSpan.FromSeconds(Math.Max(15, mail.PollingSeconds)),
                MaxItems: _defaults.MaxMessagesPerFolder,
                FlashTaskbar: mail.FlashTaskbar,
                Notifications: mail.Notifications,
                FeedDisplay: FeedDisplay.FeedText)
            {
                AccountId = mail.Id,
                CanEditSettings = !demo,
                MarkReadDelay = TimeSpan.FromSeconds(Math.Max(0, mail.MarkReadDelaySeconds)),
            });
    }

    /// <summary>
    /// Works because a panel id equals its account id. It returns null for an unknown panel.
    /// </summary>
    public List<FilterTabSettings>? FilterTabsOf(UserSettings settings, string panelId)
        => settings.MailAccountOf(panelId)?.FilterTabs;

    public void SyncAccounts(UserSettings settings, AccountProviders accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);

        accounts.Sync<ImapProvider, MailSettings>(
            ProviderId,
            settings.MailAccounts().Where(m => m.IsConfigured),
            m => m.Id,
            (p, m) => p.Configure(ToImapOptions(m, _defaults), m.Folders),
            p => p.DisposeAsync().AsTask());
    }

    /// <summary>
    /// Covers every account, configured or not. The key comes from the username alone, so two
    /// accounts with the same username share one credential.
    /// </summary>
    public IEnumerable<string> CredentialKeys(UserSettings settings) => settings.MailAccounts().Select(CredentialKeyOf);

    public DataSourceChoice DataSource(UserSettings settings) => new(
        Id,
        "\uE715",
        Infrastructure.L.T("DataSource_Mail"),
        Infrastructure.L.T("DataSource_MailHint"),
        [],
        null);

    public void Add(string? accountId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        // The id is "mail-" plus the first 8 hex digits of a new GUID, for example
        // "mail-3f2a9c1b". The account is added only if the dialog returns true.
        var mail = new MailSettings { Id = "mail-" + Guid.NewGuid().ToString("N")[..8], Enabled = true, ImapHost = _defaults.ImapHost, ImapPort = _defaults.ImapPort, PollingSeconds = _defaults.PollingSeconds };
        if (_dialogs.EditAccount(mail))
        {
            host.Settings.MailAccounts().Add(mail);
            host.ApplySettings();
        }
    }

    public void EditPanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        if (host.IsDemo)
        {
            host.Dialogs.ShowError(Infrastructure.L.T("Demo_NoSettings"));
            return;
        }

        var accounts = host.Settings.MailAccounts();
        var account = host.Settings.MailAccountOf(panelId);
        if (account is null)
        {
            return;
        }

        // The dialog edits a clone, so cancelling leaves the stored account untouched.
        var draft = SettingsService.Clone(account);
        if (_dialogs.EditAccount(draft))
        {
            draft.Id = account.Id; // the identity stays; the filter tabs are untouched by this dialog
            draft.FilterTabs = account.FilterTabs;
            // Replacing the account at its own index keeps the order of the panels.
            accounts[accounts.IndexOf(account)] = draft;
            host.ApplySettings();
        }
    }

    /// <summary>
    /// An unknown id does nothing. Otherwise the account is removed, and its credential is
    /// forgotten only if no other account still uses it.
    /// </summary>
    public void RemovePanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var account = host.Settings.MailAccountOf(panelId);
        if (account is not null)
        {
            host.Settings.MailAccounts().Remove(account);
            host.ForgetCredentialIfUnused(CredentialKeyOf(account));
        }
    }

    public static ImapAccountOptions ToImapOptions(MailSettings mail, MailDefaults defaults)
    {
        ArgumentNullException.ThrowIfNull(mail);
        ArgumentNullException.ThrowIfNull(defaults);

        return new ImapAccountOptions
        {
            ImapHost = mail.ImapHost.Trim(),
            ImapPort = mail.ImapPort,
            ImapTls = mail.ImapTls == TlsMode.StartTls ? MailTls.StartTls : MailTls.SslOnConnect,
            Username = mail.Username.Trim(),
            UseIdle = mail.UseIdle,
            ThreadView = mail.ThreadView,
            MaxMessagesPerFolder = defaults.MaxMessagesPerFolder,
            Timeout = TimeSpan.FromSeconds(Math.Max(5, defaults.TimeoutSeconds)),
        };
    }

    private static string CredentialKeyOf(MailSettings mail) => ImapAccountOptions.CredentialKeyFor(mail.Username);
}

/// <summary>
/// Tests a draft account with the current defaults and its own folder list, before the account is
/// saved.
/// </summary>
internal sealed class ImapAccountTester(ImapProvider imap, Microsoft.Extensions.Options.IOptions<MailDefaults> options) : IMailAccountTester
{
    public Task<IReadOnlyList<FolderCheck>> TestAsync(MailSettings mail, string password, CancellationToken ct)
        => imap.TestAccountAsync(ImapModule.ToImapOptions(mail, options.Value), password, mail.Folders, ct);

    public string CredentialKey(string username) => ImapAccountOptions.CredentialKeyFor(username);
}

/// <summary>Defaults for IMAP accounts, bound to the <c>DevInbox:Mail</c> configuration section.</summary>
public sealed class MailDefaults
{
    /// <summary>
    /// These values apply wherever the bound configuration section leaves them unset. Add prefills
    /// new accounts from the host, port and polling values.
    /// </summary>
    public string ImapHost { get; set; } = "secure.emailsrvr.com";
    public int ImapPort { get; set; } = 993;
    public int PollingSeconds { get; set; } = 60;
    /// <summary>
    /// Used both as each mail panel's MaxItems and as the provider's per-folder limit.
    /// </summary>
    public int MaxMessagesPerFolder { get; set; } = 2000;
    public int TimeoutSeconds { get; set; } = 30;
}

/// <summary>The IMAP accounts of <see cref="UserSettings"/>.</summary>
public static class MailSettingsExtensions
{
    /// <summary>
    /// The accounts are stored under the "MailAccounts" section. Callers change the returned list
    /// directly and then apply the settings.
    /// </summary>
    public static List<MailSettings> MailAccounts(this UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.Section<List<MailSettings>>("MailAccounts");
    }

    public static MailSettings? MailAccountOf(this UserSettings settings, string panelId)
        => settings.MailAccounts().Find(m => m.Id == panelId);
}
