using System.Text.Json;
using DevInbox.Core.Abstractions;

namespace DevInbox.Core.Persistence;

/// <summary>
/// Volatile store. Round-trips values through JSON so callers see only serializable
/// state, the same as the on-disk store.
/// </summary>
public sealed class InMemoryStateStore : IStateStore
{
    private readonly Dictionary<string, string> _data = [];

    public T? Load<T>(string name) where T : class
    {
        // Each Load deserializes a new object, so changes to it do not reach the stored state
        // until Save.
        return _data.TryGetValue(name, out var json) ? JsonSerializer.Deserialize<T>(json) : null;
    }

    public void Save<T>(string name, T value) where T : class
    {
        // Uses the default serializer options.
        _data[name] = JsonSerializer.Serialize(value);
    }
}
