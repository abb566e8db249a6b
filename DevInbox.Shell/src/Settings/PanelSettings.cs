namespace DevInbox.Shell.Settings;

/// <summary>A panel's own record; the shell reads it through these accessors.</summary>
public interface IPanelSettings
{
    string Id { get; }
    string Name { get; }
    List<FilterTabSettings> FilterTabs { get; set; }
}

/// <summary>An account: a connection that holds panels of its own kind.</summary>
public interface IConnectionSettings<TPanel> where TPanel : IPanelSettings
{
    /// <summary>
    /// Unlike a panel's Id, a connection's Id has a setter, so hosts may assign it.
    /// </summary>
    string Id { get; set; }
    string DisplayName { get; }
    bool IsConfigured { get; }
    List<TPanel> Panels { get; set; }
}

public enum TlsMode { SslOnConnect, StartTls }
