using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Modules;

/// <summary>
/// Gemeinsame Basis für Quellen mit Konto und dazugehörigen Panels: Verbindungsverwaltung,
/// gemeinsame Bearbeitungsschritte, Einträge der Quellen-Auswahl und Aufräumen nach Abbruch.
/// </summary>
public abstract class ConnectionModule<TConnection, TPanel> : ISourceModule
    where TConnection : class, IConnectionSettings<TPanel>, new()
    where TPanel : class, IPanelSettings
{
    public abstract string Id { get; }
    /// <summary>
    /// This must return the list held in the settings. Add, Remove and index replacement act on it
    /// directly.
    /// </summary>
    protected abstract List<TConnection> Connections(UserSettings settings);
    protected abstract string CredentialKeyOf(TConnection connection);

    protected virtual TConnection NewConnection() => new();

    protected abstract TPanel NewPanel();

    /// <summary>Dialog zum Bearbeiten einer Verbindung; <c>true</c>, wenn übernommen.</summary>
    protected abstract bool EditConnectionDialog(TConnection connection);

    /// <summary>Dialog zum Bearbeiten eines Panels; <c>true</c>, wenn übernommen.</summary>
    protected abstract bool EditPanelDialog(TPanel panel, TConnection connection, bool isNew);

    public abstract IEnumerable<PanelDefinition> BuildPanels(UserSettings settings, bool demo);

    public abstract DataSourceChoice DataSource(UserSettings settings);

    public virtual IEnumerable<ModuleCommand> Commands => [];

    /// <summary>`EditPanel` auch im Demo-Profil (Demo-Panels sind sonst gesperrt).</summary>
    protected virtual bool CanEditInDemo => false;

    /// <summary>
    /// Anpassung alter Einstellungen.
    /// Gibt <c>true</c> zurück, wenn etwas migriert wurde. Standard: nichts zu tun.
    /// </summary>
    public virtual bool MigrateSettings(UserSettings settings) => false;

    /// <summary>
    /// Legt Stellvertreter-Verbindungen und -Panels für das Demo-Profil an. Standard: nichts zu tun.
    /// </summary>
    public virtual void EnsureDemoSettings(UserSettings settings)
    {
    }

    /// <summary>
    /// Modul-gebundener Abgleich mit den Konten. Standard: nichts zu tun.
    /// </summary>
    public virtual void SyncAccounts(UserSettings settings, AccountProviders accounts)
    {
    }

    /// <summary>
    /// Benutzerfreundlicher Name für <paramref name="accountId"/>; <c>null</c>,
    /// wenn das Modul ihn nicht kennt.
    /// </summary>
    public virtual string? AccountLabel(UserSettings settings, string providerId, string? accountId) => null;

    /// <summary>
    /// Panel ids are searched across all connections, and the first connection holding the id is
    /// returned.
    /// </summary>
    public TConnection? ConnectionOf(UserSettings settings, string panelId) =>
        Connections(settings).Find(c => c.Panels.Exists(p => p.Id == panelId));

    public List<FilterTabSettings>? FilterTabsOf(UserSettings settings, string panelId) =>
        ConnectionOf(settings, panelId)?.Panels.Find(p => p.Id == panelId)?.FilterTabs;

    /// <summary>Alle Anmeldedaten-Schlüssel der Verbindungen.</summary>
    public IEnumerable<string> CredentialKeys(UserSettings settings) =>
        Connections(settings).Select(CredentialKeyOf);

    public virtual void Add(string? accountId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var connections = Connections(host.Settings);

        // Mit `accountId` wird das neue Panel an ein vorhandenes Konto gehängt; sonst wird zuerst
        // ein Konto eingerichtet.
        var existing = accountId is null ? null : connections.Find(c => c.Id == accountId);
        // This records whether the connection is created here, so a cancelled panel dialog rolls
        // back only a new connection. An existing account stays as it was.
        var isNewConnection = existing is null;
        if (existing is null)
        {
            existing = NewConnection();
            if (!EditConnectionDialog(existing))
            {
                return;
            }

            // The new connection is stored and applied before the panel dialog opens. The cancel
            // branch below undoes exactly these steps.
            connections.Add(existing);
            host.ApplySettings();
        }

        var panel = NewPanel();
        if (!EditPanelDialog(panel, existing, isNew: true))
        {
            if (isNewConnection)
            {
                connections.Remove(existing);
                // The secret is released only if no one else uses the key, rather than deleted
                // outright.
                host.ForgetCredentialIfUnused(CredentialKeyOf(existing));
                host.ApplySettings();
            }

            return;
        }

        existing.Panels.Add(panel);
        host.ApplySettings();
    }

    public void EditPanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        // The demo profile blocks editing unless the subclass opts in through CanEditInDemo.
        if (host.IsDemo && !CanEditInDemo)
        {
            return;
        }

        var connection = ConnectionOf(host.Settings, panelId);
        var panel = connection?.Panels.Find(p => p.Id == panelId);
        if (panel is null || connection is null)
        {
            return;
        }

        var edited = SettingsService.Clone(panel);
        if (EditPanelDialog(edited, connection, isNew: false))
        {
            // Die Filter-Reiter bleiben dem Tabulator.
            edited.FilterTabs = panel.FilterTabs;
            connection.Panels[connection.Panels.IndexOf(panel)] = edited;
            host.ApplySettings();
        }
    }

    public virtual void EditConnection(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        if (host.IsDemo)
        {
            return;
        }

        var existing = ConnectionOf(host.Settings, panelId);
        if (existing is null)
        {
            return;
        }

        var connections = Connections(host.Settings);
        var edited = SettingsService.Clone(existing);
        if (EditConnectionDialog(edited))
        {
            // Id and Panels are restored from the stored connection, so a dialog change to them on
            // the clone cannot break lookups by id. The panels stay the same list instance.
            edited.Id = existing.Id;
            edited.Panels = existing.Panels;
            connections[connections.IndexOf(existing)] = edited;

            // Ein Schlüsselwechsel gibt das alte Secret frei.
            if (CredentialKeyOf(edited) != CredentialKeyOf(existing))
            {
                host.ForgetCredentialIfUnused(CredentialKeyOf(existing));
            }

            host.ApplySettings();
        }
    }

    public void RemovePanel(string panelId, IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var connection = ConnectionOf(host.Settings, panelId);
        if (connection is null)
        {
            return;
        }

        // Every panel with this id is removed; an unknown id has already returned above.
        connection.Panels.RemoveAll(p => p.Id == panelId);
        if (connection.Panels.Count == 0)
        {
            // Eine Verbindung ohne Panels geht samt ihrem Secret, sofern es sonst niemand nutzt.
            Connections(host.Settings).Remove(connection);
            host.ForgetCredentialIfUnused(CredentialKeyOf(connection));
        }
    }

    public virtual int RemoveUnusedAccounts(IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var connections = Connections(host.Settings);
        // Collected into a separate list first, so removing from connections does not disturb the
        // loop. Returns 0 when every connection still has panels.
        var unused = connections.FindAll(c => c.Panels.Count == 0);
        foreach (var connection in unused)
        {
            connections.Remove(connection);
            host.ForgetCredentialIfUnused(CredentialKeyOf(connection));
        }

        return unused.Count;
    }

    /// <summary>Quelle + alle fertig eingerichteten Konten.</summary>
    protected DataSourceChoice ConnectionChoice(
        UserSettings settings,
        string glyph,
        string title,
        string description,
        Func<TConnection, string> existingName,
        Func<TConnection, string> existingDescription,
        DataSourceAccount create,
        string? accountLabel)
    {
        ArgumentNullException.ThrowIfNull(existingName);
        ArgumentNullException.ThrowIfNull(existingDescription);

        // Only configured connections are offered as existing accounts.
        var accounts = Connections(settings)
            .Where(c => c.IsConfigured)
            .Select(c => new DataSourceAccount(c.Id, existingName(c), existingDescription(c)))
            .ToList();
        // With no configured account the list stays empty and the create entry is left out as
        // well. Otherwise the create entry comes last.
        return new DataSourceChoice(
            Id,
            glyph,
            title,
            description,
            accounts.Count == 0 ? [] : [.. accounts, create],
            accountLabel);
    }

    /// <summary>Für Panelnamen in Dialogen mehrerer Panels ("Inbox, FYI").</summary>
    protected static string PanelNames(IConnectionSettings<TPanel> connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // A connection without panels yields an empty string.
        return string.Join(", ", connection.Panels.Select(p => p.Name));
    }
}
