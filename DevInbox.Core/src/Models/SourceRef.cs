namespace DevInbox.Core.Models;

/// <summary>Lightweight view of a source for routing and UI display.</summary>
public sealed record SourceRef(string Id, string Name, string Address)
{
    /// <summary>
    /// Defaults to an empty list, so an unset Folder is never null.
    /// </summary>
    public IReadOnlyList<string> Folder { get; init; } = Array.Empty<string>();
    public bool Recursive { get; init; }
    public string? Pattern { get; init; }
}
