/*
 * Keeps named state objects as JSON files in one directory, and runs every load and save through
 * one per-instance lock so they never interleave. Load returns null both for a missing file and
 * for a read or parse failure. Save logs and swallows write failures, so callers cannot tell a
 * lost write.
 */
using System.Text.Json;
using DevInbox.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace DevInbox.Core.Persistence;

/// <summary>
/// Stores state as UTF-8 JSON, one file per name. Writes go to a temp file that is then moved
/// over the target, so a crash mid-save cannot leave a half-written file.
/// </summary>
public sealed class JsonFileStateStore : IStateStore
{
    private static readonly JsonSerializerOptions Options =
        new() { WriteIndented = false };

    private readonly string _directory;
    private readonly ILogger<JsonFileStateStore> _logger;
    private readonly Lock _lock;

    public JsonFileStateStore(string directory, ILogger<JsonFileStateStore> logger)
    {
        _directory = directory;
        _logger = logger;
        _lock = new Lock();
    }

    public T? Load<T>(string name) where T : class
    {
        var path = PathFor(name);
        using var _ = _lock.EnterScope();
        try
        {
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<T>(stream, Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only the exception type is logged, not its message.
            _logger.LogWarning("State file {Name} could not be read: {Error}", name, ex.GetType().Name);
            return null;
        }
    }

    public void Save<T>(string name, T value) where T : class
    {
        var path = PathFor(name);
        using var _ = _lock.EnterScope();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temp name is fixed per state name, and the lock keeps two saves in this instance
            // from sharing it.
            var tempPath = path + ".tmp";
            using (var stream = File.Create(tempPath))
                JsonSerializer.Serialize(stream, value, Options);
            // The using block has already closed the stream, so the fully written file can be
            // moved.
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("State file {Name} could not be written: {Error}", name, ex.GetType().Name);
        }
    }

    /// <summary>
    /// For example, the name "seen" maps to "seen.json" in the directory.
    /// </summary>
    private string PathFor(string name) => Path.Combine(_directory, name + ".json");
}
