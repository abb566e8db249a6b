using DevInbox.Core.Models;

namespace DevInbox.Core.Abstractions;

/// <summary>Persists named documents. Name identifies the document within the store
/// (tests inject an in-memory implementation instead of a directory).</summary>
public interface IStateStore
{
    /// <summary>The document's last-saved value, or null if none exists or it is unreadable.</summary>
    T? Load<T>(string name) where T : class;

    /// <summary>Replaces the document with the value.</summary>
    void Save<T>(string name, T value) where T : class;
}
