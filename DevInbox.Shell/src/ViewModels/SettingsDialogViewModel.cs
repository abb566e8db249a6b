using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>
/// Dialog for general settings: theme, highlight duration and animation, start
/// minimized and interface language.
/// </summary>
public sealed partial class SettingsDialogViewModel : ObservableObject
{
    private readonly UserSettings _settings;

    /// <summary>
    /// Lets the three radio flags refresh whenever Theme changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLightTheme), nameof(IsDarkTheme), nameof(IsSystemTheme))]
    private string _theme;    // "Light" | "Dark" | "System"

    [ObservableProperty] private string _clearAfterSeconds;
    [ObservableProperty] private bool _animate;
    [ObservableProperty] private bool _startMinimized;
    // Interface language ("" = automatic; de, en).
    [ObservableProperty] private string _language;

    /// <summary>Languages the dialog offers; the empty key stands for automatic.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Languages { get; } =
    [
        new(string.Empty, L.T("Settings_LanguageAuto")),
    new("de", "Deutsch"), new("en", "English")
    ];

    /// <summary>Seeds the fields from the given settings.</summary>
    public SettingsDialogViewModel(UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        _theme = SystemTheme.Normalize(settings.Theme);
        // Formatted with the current culture to match the parse in Apply.
        _clearAfterSeconds = settings.Highlight.ClearAfterVisibleSeconds.ToString(CultureInfo.CurrentCulture);
        _animate = settings.Highlight.Animate;
        _startMinimized = settings.StartMinimized;
        _language = settings.Language ?? string.Empty;
    }

    /// <summary>One flag per theme for the radio buttons; setting it to true selects that theme.</summary>
    public bool IsLightTheme
    {
        get => Theme == "Light";
        // False is ignored: a radio button being cleared must not overwrite the theme its
        // neighbour just set.
        set { if (value) { Theme = "Light"; } }
    }

    public bool IsDarkTheme
    {
        get => Theme == "Dark";
        set { if (value) { Theme = "Dark"; } }
    }

    public bool IsSystemTheme
    {
        get => Theme == "System";
        set { if (value) { Theme = "System"; } }
    }

    /// <summary>Writes the entries into the given settings; returns an error message or
    /// null.</summary>
    public string? Apply()
    {
        // Accepted range is 1 to 3600 seconds.
        if (!int.TryParse(ClearAfterSeconds, CultureInfo.CurrentCulture, out var seconds) || seconds is < 1 or > 3600)
        {
            return L.T("Settings_HighlightInvalid");
        }
        _settings.Theme = Theme;
        // A new instance replaces the old one rather than editing it.
        _settings.Highlight = new HighlightSettings { ClearAfterVisibleSeconds = seconds, Animate = Animate };
        _settings.StartMinimized = StartMinimized;
        // The empty automatic key is stored as null, mirroring the fallback in the constructor.
        _settings.Language = string.IsNullOrEmpty(Language) ? null : Language;
        return null;
    }
}
