using Microsoft.Extensions.Configuration;

namespace DevInbox.Shell.Settings;

/// <summary>
/// Entwickler-Einstellungen aus der <c>appsettings.json</c>. Nicht zur Laufzeit
/// änderbar — die Nutzereinstellungen stehen in <see cref="UserSettings"/>.
/// </summary>
public sealed class AppOptions
{
    /// <summary>
    /// Name of the appsettings section these options are meant to be read from.
    /// </summary>
    public const string Section = "DevInbox";

    /// <summary>
    /// Each group starts as an instance, so a missing subsection still leaves usable defaults
    /// rather than null.
    /// </summary>
    public HighlightSettings Highlight { get; set; } = new();
    public StateOptions State { get; set; } = new();
    public LoggingOptions Logging { get; set; } = new();
    public SearchOptions Search { get; set; } = new();

    public sealed class StateOptions
    {
        /// <summary>Maximum number of IDs remembered as “already seen” per panel; old ones are discarded first.</summary>
        public int SeenCapPerPanel { get; set; } = 5000;
    }

    public sealed class LoggingOptions
    {
        /// <summary>How many days log files are kept.</summary>
        public int RetentionDays { get; set; } = 7;
    }

    public sealed class SearchOptions
    {
        /// <summary>How many transient remote hits a quickly typed search shows at most.</summary>
        public int MaxRemoteResults { get; set; } = 20;
    }
}
