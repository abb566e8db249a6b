using System.Text.Json;
using System.Text.Json.Serialization;

namespace DevInbox.Shell.Settings;

public sealed class UserSettings
{
    /// <summary>Which data universe the shell runs against. Reserved; not used as a run discriminator yet.</summary>
    public string Profile { get; set; } = "Live";

    public string Theme { get; set; } = "System";
    public bool StartMinimized { get; set; } = false;

    /// <summary>UI language: a BCP-47 culture name, or <c>null</c> to follow the interface language.</summary>
    public string? Language { get; set; }

    /// <summary>
    /// Line colouring for the firehose feed: patterns, their colours, and which modules they
    /// apply to. Applies to every module's feed except the GitHub feed. Legacy name from when
    /// this was Slack-only behaviour.
    /// </summary>
    public HighlightSettings Highlight { get; set; } = new();

    /// <summary>
    /// Settings for provider modules, keyed by their manifest id (e.g. <c>"todoist"</c>).
    /// A module without an entry here simply has no persisted configuration.
    /// </summary>
    // Not a typed property by design: built-in modules and external plugins must store their
    // settings the same way, and a plugin's settings type does not exist at build time.
    // Values are read back with either JsonElement (fresh from disk) or
    // typed objects (assigned by the app this run), never a mix; see Section<T>.
    [JsonExtensionData]
    public Dictionary<string, object> Sections { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Return the settings stored under <paramref name="name"/>, creating and registering a
    /// default instance on first access.
    /// </summary>
    /// <remarks>
    /// Always returns the instance that is registered, so a caller can mutate and keep it
    /// ourselves; object-typed storage means a copy assigned back would never reach disk.
    /// A section that exists but no longer deserialises is replaced by a default rather than
    /// crashing the shell over one bad provider entry.
    /// </remarks>
    public T Section<T>(string name) where T : class, new()
    {
        // A null or empty name throws instead of creating a section under that key.
        ArgumentException.ThrowIfNullOrEmpty(name);

        if (Sections.TryGetValue(name, out var stored))
        {
            // Returning the stored instance itself means changes made by the caller are what gets
            // saved.
            if (stored is T alreadyTyped)
                return alreadyTyped;

            // The typed result replaces the JsonElement so later calls return this same instance.
            // A stored JSON null yields a default. A value of any other type, such as one
            // registered under a different T, falls through and is replaced by a fresh default.
            if (stored is JsonElement element)
            {
                try
                {
                    var loaded = element.Deserialize<T>(SettingsService.JsonOptions) ?? new T();
                    Sections[name] = loaded;
                    return loaded;
                }
                catch (JsonException)
                {
                    // Keep the unreadable content aside and fall through to a fresh default.
                    // Dropping it silently would lose data the user had and possibly could
                    // repair by hand; leaving it under a new name makes it recoverable.
                    Sections[name + ".unreadable"] = element;
                }
            }
        }

        // The default is registered, not just returned, so later calls and saves see it.
        var created = new T();
        Sections[name] = created;
        return created;
    }

    /// <summary>
    /// Remove the settings stored under <paramref name="name"/> and return them, for a caller
    /// about to move them somewhere else. Returns <see langword="null"/> when there are none
    /// to move.
    /// </summary>
    /// <remarks>
    /// Unlike <see cref="Section{T}"/> this does not mint a default instance: taking a section
    /// over a new one records a migration, and a migration that fires when there was nothing
    /// to migrate turns every first run into one.
    /// </remarks>
    public T? TakeSection<T>(string name) where T : class
    {
        // The entry is removed before deserialising. If it then fails to parse, or holds an
        // unrelated type, the caller gets null, the same as when nothing was stored; unreadable
        // content is kept aside as Section does, so it is not lost on the next save.
        if (!Sections.Remove(name, out var stored))
            return null;

        try
        {
            return stored switch
            {
                T typed => typed,
                JsonElement element => element.Deserialize<T>(SettingsService.JsonOptions),
                _ => null,
            };
        }
        catch (JsonException)
        {
            Sections[name + ".unreadable"] = stored;
            return null;
        }
    }
}
