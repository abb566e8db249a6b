using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DevInbox.Providers.Bookmarks;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>One node of the bookmark tree as the editing dialog holds it. Separate from
/// <see cref="BookmarkNode"/> (the persisted shape) so the dialog stays pure state — it renames,
/// reorders and reparents without touching disk, and only becomes settings again when the dialog
/// accepts. An item cannot be in two places, so moving is the only operation that changes a
/// node's parent.</summary>
public sealed partial class BookmarkEditNode : ObservableObject
{
    private BookmarkEditNode(string id, string name, string url, bool isFolder)
    {
        Id = id;
        _name = name;
        _url = url;
        IsFolder = isFolder;
    }

    /// <summary>Identity only — never shown. Keeps the tree from confusing a same-named
    /// sibling for the selected node.</summary>
    public string Id { get; }

    /// <summary>The node's own value: a folder's name (the heading) or a link's title (the
    /// row). Empty for a bookmark that has no title, in which case the URL stands on its own —
    /// <see cref="DisplayName"/> is what a row shows. Kept separate rather than falling back to
    /// the URL for the heading, which left bookmarks with a blank heading.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName))]
    private string _name;

    /// <summary>Empty for a folder. Kept empty rather than stored as a placeholder so the
    /// serialized tree does not carry dummy URLs.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName), nameof(IsInsecure))]
    private string _url;

    /// <summary>
    /// View state only. ToSettings never writes it, so expansion and selection are not saved.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded;
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>Empty for a bookmark — only folders ever have children.</summary>
    public ObservableCollection<BookmarkEditNode> Children { get; } = [];

    /// <summary>Null only at the root of the tree.</summary>
    public BookmarkEditNode? Parent { get; set; }

    /// <summary>
    /// Fixed at creation, so a link can never become a folder or the reverse.
    /// </summary>
    public bool IsFolder { get; }

    /// <summary>What a row in the tree actually shows: the node's name when it has one, else its
    /// URL — a bookmark's own URL stands on its own as its caption, because there is nothing to
    /// caption it otherwise. Never written back: <see cref="Url"/> keeps being the thing that
    /// gets saved.</summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Name) ? IsFolder ? "?" : Url : Name;

    /// <summary>Whether a row is drawn with the warning glyph — an unencrypted link. Derived, so
    /// it tracks edits to <see cref="Url"/> without the tree having to re-check.</summary>
    public bool IsInsecure => !IsFolder && Url.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ids are "b" plus the first ten hex digits of a new GUID, eleven characters in all. Only
    /// nodes created here get a fresh id. From(BookmarkNode) keeps the stored one.
    /// </summary>
    public static BookmarkEditNode NewFolder(string name) => new("b" + Guid.NewGuid().ToString("N")[..10], name, string.Empty, true);
    public static BookmarkEditNode NewLink(string name, string url) => new("b" + Guid.NewGuid().ToString("N")[..10], name, url, false);

    /// <summary>
    /// Rebuilds the stored subtree recursively. A null Url becomes empty, and null Children counts
    /// as no children.
    /// </summary>
    public static BookmarkEditNode From(BookmarkNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        var edit = new BookmarkEditNode(node.Id, node.Name, node.Url ?? string.Empty, node.IsFolder);
        foreach (var child in node.Children ?? []) edit.Add(From(child));
        return edit;
    }

    /// <summary>
    /// Imported nodes always get fresh ids. A link is expected to carry a Url, because the ! adds
    /// no check.
    /// </summary>
    public static BookmarkEditNode From(ImportedBookmark imported)
    {
        ArgumentNullException.ThrowIfNull(imported);
        var edit = imported.IsFolder ? NewFolder(imported.Name) : NewLink(imported.Name, imported.Url!);
        // An imported folder's own name is what becomes this node's — see ImportedBookmark.
        foreach (var child in imported.Children) edit.Add(From(child));
        return edit;
    }

    /// <summary>
    /// Does not remove the child from a previous parent, so callers detach first. A negative index
    /// appends. Otherwise the index must lie in 0..Count, or Insert throws.
    /// </summary>
    public void Add(BookmarkEditNode child, int index = -1)
    {
        child.Parent = this;
        Children.Insert(index < 0 ? Children.Count : index, child);
    }
}
