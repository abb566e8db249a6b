/*
 * Registers the Outlook module and maps saved mailbox settings to panels and provider options.
 * Register binds the defaults and adds the dialogs and the module; outside demo mode it also adds
 * a COM-based Outlook connection built with the temp directory and a logger. BuildPanels makes one
 * message panel per mailbox, with one source per folder, and SyncAccounts configures one
 * OutlookProvider per mailbox through ToOptions. Add, EditPanel and RemovePanel change the mailbox
 * list in the host's settings.
 */
using DevInbox.Core.Models;
using DevInbox.Providers.Outlook;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.ViewModels;
using DevInbox.Shell.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DevInbox.Shell.Modules;

/// <summary>
/// Configuration defaults shared by every Outlook mailbox.
/// </summary>
public sealed class OutlookDefaults
{
    public int PollingSeconds { get; set; } = 30;
    /// <summary>
    /// This value serves both as each panel's MaxItems and as the provider's per-folder limit.
    /// </summary>
    public int MaxMessagesPerFolder { get; set; } = 2000;
}

/// <summary>Reads the user's Outlook mailboxes from <see cref="UserSettings"/>.</summary>
public static class OutlookSettingsExtensions
{
    /// <summary>The user's Outlook mailboxes.</summary>
    public static List<OutlookSettings> OutlookMailboxes(this UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.Section<List<OutlookSettings>>("OutlookMailboxes");
    }
}

/// <summary>
/// The Outlook module: mailboxes read through the local Outlook installation over COM,
/// one panel per mailbox with one source per folder.
/// </summary>
public sealed class OutlookModule : ISourceModule
{
    private readonly IOutlookDialogs _dialogs;
    private readonly OutlookDefaults _defaults;

    public OutlookModule(IOutlookDialogs dialogs, IOptions<OutlookDefaults> options)
    {
        _dialogs = dialogs;
        _defaults = options.Value;
    }

    public string Id => "outlook";

    public static void Register(IServiceCollection services, ModuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        services.Configure<OutlookDefaults>(context.Configuration.GetSection("DevInbox:Outlook"));
        services.AddSingleton<IOutlookDialogs, OutlookDialogs>();
        services.AddSingleton<ISourceModule, OutlookModule>();

        // In demo mode no connection is registered; BuildPanels then returns no panels and Add
        // shows an error instead.
        if (context.IsDemo) return;
        services.AddSingleton<IOutlookConnection>(sp => new OutlookComConnection(
            sp.GetRequiredService<AppPaths>().TempDirectory,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<OutlookComConnection>>()));
    }

    public IEnumerable<PanelDefinition> BuildPanels(UserSettings settings, bool demo)
    {
        // No demo panels: the connection is COM and is not simulated.
        if (demo) return [];

        // Each folder string is used as both the source id and the query. The polling interval is
        // at least 15 seconds, so 10 becomes 15, and a negative mark-read delay becomes zero.
        return settings.OutlookMailboxes().Select(mailbox => new PanelDefinition(
            Id: mailbox.Id,
            Name: mailbox.DisplayName,
            Kind: ProviderKind.Message,
            ProviderId: "outlook",
            Sources: mailbox.Folders.Select(f => new SourceRef(f, OutlookProvider.FolderDisplayName(f), f)).ToList(),
            RefreshInterval: TimeSpan.FromSeconds(Math.Max(15, mailbox.PollingSeconds)),
            MaxItems: _defaults.MaxMessagesPerFolder,
            FlashTaskbar: mailbox.FlashTaskbar,
            Notifications: mailbox.Notifications,
            FeedDisplay: FeedDisplay.FeedText)
        {
            AccountId = mailbox.Id,
            MarkReadDelay = TimeSpan.FromSeconds(Math.Max(0, mailbox.MarkReadDelaySeconds)),
        });
    }

    /// <summary>
    /// The panel id is the mailbox id, because BuildPanels uses mailbox.Id for both. An unknown id
    /// gives null.
    /// </summary>
    public List<FilterTabSettings>? FilterTabsOf(UserSettings settings, string panelId)
        => settings.OutlookMailboxes().Find(m => m.Id == panelId)?.FilterTabs;

    public void SyncAccounts(UserSettings settings, AccountProviders accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        // Every mailbox is synced, keyed by its id, and the final delegate does nothing.
        accounts.Sync<OutlookProvider, OutlookSettings>("outlook", settings.OutlookMailboxes(), m => m.Id,
            (p, m) => p.Configure(ToOptions(m, _defaults)), _ => { });
    }

    public DataSourceChoice? DataSource(UserSettings settings) => new(
        Id, "\uE715", L.T("DataSource_Outlook"), L.T("DataSource_OutlookHint"), []);

    public void Add(string? accountId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (host.IsDemo)
        {
            host.Dialogs.ShowError(L.T("Outlook_Demo"));
            return;
        }
        // The id is "outlook-" followed by the first eight hex digits of a new GUID. The mailbox
        // is added and settings are applied only when the dialog is confirmed; cancelling discards
        // it.
        var mailbox = new OutlookSettings { Id = "outlook-" + Guid.NewGuid().ToString("N")[..8], Folders = [], FilterTabs = [], PollingSeconds = _defaults.PollingSeconds };
        if (_dialogs.EditMailbox(mailbox, isNew: true))
        {
            host.Settings.OutlookMailboxes().Add(mailbox);
            host.ApplySettings();
        }
    }

    public void EditPanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        // In demo mode, or for an unknown id, nothing is found and nothing is edited.
        var existing = host.IsDemo ? null : host.Settings.OutlookMailboxes().Find(m => m.Id == panelId);
        if (existing == null) return;
        // The dialog edits a clone, so cancelling leaves the saved mailbox untouched. On confirm,
        // the original Id and FilterTabs are restored onto the copy, which then replaces the
        // original at the same index so the list order is kept.
        var copy = SettingsService.Clone(existing);
        if (_dialogs.EditMailbox(copy, isNew: false))
        {
            copy.Id = existing.Id;
            copy.FilterTabs = existing.FilterTabs;
            var list = host.Settings.OutlookMailboxes();
            list[list.IndexOf(existing)] = copy;
            host.ApplySettings();
        }
    }

    public void RemovePanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Every mailbox with this id is removed; an unknown id removes nothing.
        host.Settings.OutlookMailboxes().RemoveAll(m => m.Id == panelId);
    }

    public static OutlookMailboxOptions ToOptions(OutlookSettings mailbox, OutlookDefaults defaults)
    {
        ArgumentNullException.ThrowIfNull(mailbox);
        ArgumentNullException.ThrowIfNull(defaults);
        // The mailbox name is trimmed, and the per-folder limit comes from the shared defaults
        // rather than from the mailbox.
        return new OutlookMailboxOptions
        {
            Mailbox = mailbox.Mailbox.Trim(),
            ThreadView = mailbox.ThreadView,
            StartOutlook = mailbox.StartOutlook,
            MaxMessagesPerFolder = defaults.MaxMessagesPerFolder,
        };
    }
}
