namespace DevInbox.Providers.Bookmarks;

/// <summary>One entry of an imported bookmark file: a link, or a folder (no URL) with its entries.</summary>
/// <param name="Name">Displayed name of the link or folder.</param>
/// <param name="Url">Destination of a link; null for a folder.</param>
/// <param name="children">Entries of a folder; null gives an empty list.</param>
public sealed record ImportedBookmark(string Name, string? Url, IReadOnlyList<ImportedBookmark>? children = null)
{
    /// <summary>Entries of a folder; empty for a link.</summary>
    public IReadOnlyList<ImportedBookmark> Children { get; } = children ?? [];

    /// <summary>A folder has no URL.</summary>
    public bool IsFolder => Url is null;
}
