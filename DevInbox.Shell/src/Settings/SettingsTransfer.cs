using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using DevInbox.Shell.Infrastructure;

namespace DevInbox.Shell.Settings;

/// <summary>A validated settings export, ready to be written into <c>%APPDATA%</c>.</summary>
/// <param name="SettingsJson">Serialised <see cref="UserSettings"/> with <see cref="UserSettings.Profile"/> pinned to <c>Live</c>,
/// round-tripped through <see cref="UserSettings"/> so it is guaranteed to parse back.</param>
/// <param name="LayoutXml">Serialised panel/dock layout (AvalonDock XML), or <see langword="null"/> when the file carried none or
/// its layout was not usable.</param>
public sealed record SettingsPackage(string SettingsJson, string? LayoutXml);

/// <summary>File format for exporting and restoring the user's configuration (settings plus dock layout) between machines.</summary>
/// <remarks>
/// Deliberately distinct from <c>SettingsService</c>'s own on-disk file: sharing only means
/// something when there is an outer envelope saying what the file is, who wrote it, and from
/// which build, so someone else's export can be told apart from a profile from another version
/// of the app and reported instead of vanishing as "no data".
///
/// Credentials are not part of this format. Aggregator API tokens live in Windows Credential
/// Manager under their own targets and never enter the settings file in the first place, and an
/// export must stay safe to paste into a note or a ticket. Passwords typed into panel settings
/// travel as the encoded <see cref="ProtectedString"/> they are stored as, which only
/// round-trips on the same Windows account; DPAPI cannot reproduce that secret elsewhere.
/// </remarks>
public static class SettingsTransfer
{
    /// <summary>Format discriminator written to every export.</summary>
    public const string FormatName = "DevInbox.Settings";

    /// <summary>Current envelope version. Readers reject anything newer rather than dropping fields they do not understand.</summary>
    public const int FormatVersion = 1;

    /// <summary>File name offered in the save dialog.</summary>
    public const string DefaultFileName = "devinbox-settings.json";

    /// <summary>Largest export the restore path will read.</summary>
    /// <remarks>The file arrives with no guarantee about who made it, so this bounds what is loaded
    /// into memory before any of it is parsed.</remarks>
    public const long MaxFileBytes = 10 * 1024 * 1024;

    /// <summary>
    /// The envelope always carries format, version, app version and timestamp, and the settings use
    /// SettingsService.JsonOptions so Read can parse them back with the same options. The timestamp
    /// uses the culture-invariant "o" round-trip form, which keeps the offset.
    /// </summary>
    public static string Export(UserSettings settings, string? layoutXml, string appVersion, DateTimeOffset exportedAt)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var root = new JsonObject
        {
            ["Format"] = FormatName,
            ["FormatVersion"] = FormatVersion,
            ["AppVersion"] = appVersion,
            ["ExportedAt"] = exportedAt.ToString("o", CultureInfo.InvariantCulture),
            ["Settings"] = JsonSerializer.SerializeToNode(settings, SettingsService.JsonOptions),
        };

        // A null or whitespace-only layout leaves out the Layout key entirely, so Read sees no
        // layout at all rather than one that fails the XML check.
        if (!string.IsNullOrWhiteSpace(layoutXml))
            root["Layout"] = layoutXml;

        return root.ToJsonString(SettingsService.JsonOptions);
    }

    /// <summary>Parse and validate an export without modifying anything.</summary>
    /// <exception cref="InvalidDataException">The file is not a settings export, or comes from a newer version of the app.</exception>
    public static SettingsPackage Read(string json)
    {
        JsonNode? node;
        try
        {
            // Malformed JSON gets the same message as valid JSON that is not an export.
            node = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            throw new InvalidDataException(L.T("SettingsTransfer_NotSettings"));
        }

        // The Format string is checked first, so any other JSON file, including SettingsService's
        // own file (which has no Format key), is reported as not an export.
        if (node is not JsonObject root || root["Format"] is not { } fmt ||
            fmt.GetValueKind() != JsonValueKind.String || fmt.GetValue<string>() != FormatName)
        {
            throw new InvalidDataException(L.T("SettingsTransfer_NotSettings"));
        }

        // A missing, non-numeric or non-integer version also gets the newer-format message. Any
        // version up to FormatVersion passes, so today 1 is accepted and 2 is rejected.
        if (root["FormatVersion"] is not { } ver || ver.GetValueKind() != JsonValueKind.Number ||
            !ver.AsValue().TryGetValue<int>(out var version) || version > FormatVersion)
        {
            throw new InvalidDataException(L.T("SettingsTransfer_NewerFormat"));
        }

        // Settings must be a JSON object; null, an array or a scalar is rejected.
        if (root["Settings"] is not JsonObject settingsNode)
            throw new InvalidDataException(L.T("SettingsTransfer_NotSettings"));

        // A portable profile moving between computers must point at live data.
        settingsNode["Profile"] = "Live";

        // The settings are serialised after the Profile override so the package carries the pinned
        // value. The trial deserialise proves they parse as UserSettings before Apply writes
        // anything.
        string settingsJson = settingsNode.ToJsonString(SettingsService.JsonOptions);
        try
        {
            if (JsonSerializer.Deserialize<UserSettings>(settingsJson, SettingsService.JsonOptions) is null)
                throw new InvalidDataException(L.T("SettingsTransfer_NotSettings"));
        }
        catch (JsonException)
        {
            throw new InvalidDataException(L.T("SettingsTransfer_NotSettings"));
        }

        string? layoutXml = null;
        // A layout that is not a string, or is not well-formed XML, becomes null instead of
        // failing the import, so the settings alone can still be restored.
        if (root["Layout"] is { } layoutNode && layoutNode.GetValueKind() == JsonValueKind.String)
        {
            layoutXml = layoutNode.GetValue<string>();

            // Parsed here so a bad file fails before anything is written, and so the caller can
            // tell the user their settings would restore but their dock layout would not.
            if (!IsWellFormedXml(layoutXml))
                layoutXml = null;
        }

        return new SettingsPackage(settingsJson, layoutXml);
    }

    /// <summary>Write a previously <see cref="Read">read</see> package into the user's profile directory.</summary>
    public static void Apply(SettingsPackage package, AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(paths);

        // The directory must exist before the temp file is written beside the target.
        Directory.CreateDirectory(paths.Root);
        WriteAtomic(paths.UserSettingsFile, package.SettingsJson);

        // A file with no layout must not leave the previous run's layout behind, or the two
        // halves of the restored configuration would be from different machines.
        if (package.LayoutXml is { } xml)
            WriteAtomic(paths.LayoutFile, xml);
        else if (File.Exists(paths.LayoutFile))
            File.Delete(paths.LayoutFile);
    }

    private static void WriteAtomic(string file, string content)
    {
        // Because the temp file sits in the target's directory, the move is a rename within one
        // folder that replaces the target in one step. The target keeps its old content unless the
        // full new text was written.
        var temp = file + ".tmp";
        File.WriteAllText(temp, content, System.Text.Encoding.UTF8);
        File.Move(temp, file, overwrite: true);
    }

    private static bool IsWellFormedXml(string xml)
    {
        try
        {
            // With DTDs prohibited and no resolver, the check never expands entities or fetches
            // external resources. It checks only well-formedness, not that the dock layout loader
            // accepts the content.
            using var reader = XmlReader.Create(new StringReader(xml),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            // Reading to the end is required because XmlReader reports errors only as it advances.
            while (reader.Read()) { }
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }
}
