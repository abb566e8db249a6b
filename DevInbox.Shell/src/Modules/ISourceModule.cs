using System.Collections.Generic;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Modules;

/// <summary>One kind of source the shell hosts, registered in DI.</summary>
/// <remarks>
/// A module owns one provider kind end to end: seeding its panels, migrating its settings shape,
/// building panels, its data source, and its add/edit/remove flows.
/// </remarks>
public interface ISourceModule
{
    /// <summary>Stable identifier, used as <see cref="PanelDefinition.ModuleId"/>. Lower-case.</summary>
    string Id { get; }

    /// <summary>
    /// Upgrades this kind's persisted sources to the current shape, once on load, before any
    /// provider is built or anything opens the settings file.
    /// </summary>
    /// <remarks>
    /// Defaults to a no-op. Modules whose settings shape evolves implement it here so old files
    /// keep working instead of putting that step in <c>App</c>.
    /// </remarks>
    /// <returns>True when the settings changed and should be saved.</returns>
    bool MigrateSettings(UserSettings settings) => false;

    /// <summary>Seeds demo panels and command configs, once, before panels are built.</summary>
    /// <remarks>
    /// Called only when the shell was launched with <c>--demo</c> and the settings file did not
    /// exist, so demo entries never overwrite a user's real configuration. Each seed owns the
    /// setup of its own source kind.
    /// </remarks>
    void EnsureDemoSettings(UserSettings settings) { }

    /// <summary>
    /// Reconciles the account store with this module's persisted sources once on load, before
    /// anything can open a settings dialog: backfills username-keyed records from the per-panel
    /// credential keys older builds kept, and seeds an account for credentials that already exist.
    /// </summary>
    /// <remarks>
    /// Defaults to a no-op; account-backed modules resolve their serializer from
    /// <paramref name="accounts"/>. Demo entries must never create accounts.
    /// </remarks>
    void SyncAccounts(UserSettings settings, AccountProviders accounts) { }

    /// <summary>Every credential key this module derives from its persisted sources, for the
    /// credential audit that prunes keys no panel uses. Defaults to none.</summary>
    IEnumerable<string> CredentialKeys(UserSettings settings) => [];

    /// <summary>
    /// Edits the connection the panel belongs to: applies the chosen connection to the panel,
    /// shared by every panel of that connection. No-op for a panel this module does not own.
    /// </summary>
    void EditConnection(string panelId, IModuleHost host) { }

    /// <summary>
    /// Forgets persisted sources of this kind that no panel uses, dropping their credentials and
    /// matching accounts from the store; returns the number of sources forgotten. Demo sources are
    /// never touched. Defaults to none (a no-op).
    /// </summary>
    int RemoveUnusedAccounts(IModuleHost host) => 0;

    /// <summary>
    /// The labelled account this module's source belongs to, for the panel menu position label, or
    /// null for a source without one (configs and file feeds). Defaults to null.
    /// </summary>
    string? AccountLabel(UserSettings settings, string providerId, string? accountId) => null;

    /// <summary>
    /// The commands this module exposes to the shell, in the order they should be listed. Empty by
    /// default; a module declares rebuild, reset, reload, add, and edit ones rather than the
    /// shell hardcoding each per module kind.
    /// </summary>
    IEnumerable<ModuleCommand> Commands => [];

    /// <summary>
    /// Builds the panel definitions for this kind from the persisted settings, in source settings
    /// order.
    /// </summary>
    /// <param name="settings">The current settings.</param>
    /// <param name="demo">True to build from the demo shape and providers instead.</param>
    IEnumerable<PanelDefinition> BuildPanels(UserSettings settings, bool demo);

    /// <summary>The panel's filter tabs from its settings section, the default default when none.</summary>
    List<FilterTabSettings>? FilterTabsOf(UserSettings settings, string panelId);

    /// <summary>
    /// This module's data source: null when no settings apply (demo mode or an unknown kind),
    /// <see cref="DataSourceChoice.Empty"/> when settings apply but no connection is configured, or
    /// a real choice whose provider is built on demand.
    /// </summary>
    DataSourceChoice? DataSource(UserSettings settings);

    /// <summary>
    /// Adds a panel/connection of this kind, shared so the panels menu and the kind's hosting area
    /// (the mail host's account ribbon) run the same flow and agree on config. If an existing
    /// connection is chosen, the panel joins it and nothing further is asked.
    /// </summary>
    void Add(string? accountId, IModuleHost host);

    /// <summary>
    /// Edits the panel(s) of this kind: one panel alone, or the whole connection for the mail host's
    /// ribbon account item, which carries every one of its panels.
    /// </summary>
    void EditPanel(string panelId, IModuleHost host);

    /// <summary>
    /// Removes one of this kind's panels and its source settings, forgetting the shared connection
    /// too once no panel uses it. Callers (the panel menu's Remove item, the mail host's ribbon
    /// context menu) confirm the removal with the user before calling this.
    /// </summary>
    void RemovePanel(string panelId, IModuleHost host);
}
