using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DevInbox.Shell.Settings;

/// <summary>
/// Loads and saves the user settings (JSON in AppData). The source of truth is in-memory;
/// <see cref="Apply"/> saves it and raises <see cref="Changed"/>.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    /// <summary>
    /// Shared by Save, Load and Clone so all use one JSON shape; enums are written by name, so
    /// renaming a member breaks stored files.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        // Null values are omitted so the settings file stays compact.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly AppPaths _paths;
    /// <summary>Raised after every change committed with <see cref="Apply"/>.</summary>
    public event EventHandler? Changed;
    private readonly ILogger<SettingsService> _logger;

    /// <summary>App language from the user settings file, or null if missing or unreadable.</summary>
    /// <remarks>
    /// Reads the raw value without going through the settings DTOs, so the language can be
    /// applied at startup before the rest of the settings are loaded.
    /// </remarks>
    public static string? ReadLanguage(string userSettingsFile)
    {
        try
        {
            using var stream = File.OpenRead(userSettingsFile);
            using var document = JsonDocument.Parse(stream);
            // A non-string Language, e.g. a number, counts as unset, and so does a file of JSON null
            // or an array, which Load also reads as no settings.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("Language", out var value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // No settings file or unreadable as raw JSON: no language is set.
            return null;
        }
    }

    public UserSettings Current { get; }
    public bool IsDemo { get; }

    public SettingsService(
        AppPaths paths,
        IOptions<AppOptions> options,
        ShellProfile profile,
        IEnumerable<ISourceModule> modules,
        ILogger<SettingsService> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(modules);
        _paths = paths;
        _logger = logger;
        IsDemo = profile.IsDemo;
        // An unreadable file also ends in defaults; Load logs the reason.
        Current = Load() ?? CreateDefaults(options.Value);

        // Migrate legacy settings before the demo settings are added.
        if (MigrateSettings(Current, modules))
        {
            _logger.LogInformation("Moved the settings of an earlier version into the current format");
            // Saved right away so the migrated shape reaches disk even if the user changes
            // nothing.
            Save();
        }

        // Demo settings are not saved here; the next Save or Apply writes them with everything
        // else.
        if (IsDemo)
        {
            // Overrides whatever profile the loaded file held.
            Current.Profile = "Demo";
            foreach (var module in modules)
                module.EnsureDemoSettings(Current);
        }
    }

    /// <summary>Lets the modules migrate legacy settings keys; <c>true</c> = something changed.</summary>
    public static bool MigrateSettings(UserSettings settings, IEnumerable<ISourceModule> modules)
    {
        ArgumentNullException.ThrowIfNull(modules);
        var changed = false;
        foreach (var module in modules)
            changed |= module.MigrateSettings(settings);
        return changed;
    }

    /// <summary>Deep clone via the same JSON shape as the user settings file.</summary>
    public static T Clone<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonOptions), JsonOptions)!;

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(_paths.Root);
            // Writing a temp file and moving it over keeps the old file whole if the write fails
            // partway.
            var tempFile = _paths.UserSettingsFile + ".tmp";
            File.WriteAllText(tempFile, JsonSerializer.Serialize(Current, JsonOptions), Encoding.UTF8);
            File.Move(tempFile, _paths.UserSettingsFile, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The open app keeps its in-memory state.
            _logger.LogError("Saving user settings failed: {Error}", ex.GetType().Name);
        }
    }

    public void Apply()
    {
        Save();
        // Raised even when Save failed, since the app keeps working from the in-memory state.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private UserSettings? Load()
    {
        try
        {
            // A missing file is not an error: null here means defaults without a log entry.
            if (!File.Exists(_paths.UserSettingsFile)) return null;
            // A file holding just JSON null also deserializes to null and gets defaults.
            return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(_paths.UserSettingsFile), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only the exception type is logged, not its message.
            _logger.LogError("user-settings.json could not be read, using defaults: {Error}", ex.GetType().Name);
            return null;
        }
    }

    // Defaults are only created when no readable file exists; the highlight defaults come from appsettings.
    private UserSettings CreateDefaults(AppOptions options) => new()
    {
        Profile = IsDemo ? "Demo" : "Live",
        Highlight = new HighlightSettings
        {
            ClearAfterVisibleSeconds = options.Highlight.ClearAfterVisibleSeconds,
            Animate = options.Highlight.Animate,
        },
    };
}
