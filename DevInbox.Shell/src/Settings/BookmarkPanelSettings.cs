/*
 * Models a bookmark panel as a tree of nodes, where a node with a non-null Children list is a
 * folder and any other node is a link. Flatten and Sources both walk the top-level Items
 * recursively. Flatten yields only the links, while Sources turns each link into a SourceRef that
 * carries its enclosing folder names, outermost first.
 */
using System.Text.Json.Serialization;
using DevInbox.Core.Models;

namespace DevInbox.Shell.Settings;

/// <summary>One bookmark node: folder (has <see cref="Children"/>) or link (has <see cref="Url"/>).</summary>
public sealed class BookmarkNode
{
    public string Id { get; set; } = "b" + Guid.NewGuid().ToString("N")[..10];
    public string Name { get; set; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Url { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<BookmarkNode>? Children { get; set; }

    /// <summary>
    /// A node that has both Children and Url counts as a folder, and an empty Children list still
    /// makes a folder.
    /// </summary>
    [JsonIgnore] public bool IsFolder => Children is not null;

    public static BookmarkNode Folder(string name, params BookmarkNode[] children) => new() { Name = name, Children = [.. children] };
    public static BookmarkNode Link(string name, string url) => new() { Name = name, Url = url };

    /// <summary>All links, recursively.</summary>
    public static IEnumerable<BookmarkNode> Flatten(IEnumerable<BookmarkNode> nodes) =>
        nodes.SelectMany(n => n.IsFolder ? Flatten(n.Children!) : [n]);
}

/// <summary>A bookmark panel: links, optionally grouped in folders.</summary>
public sealed class BookmarkPanelSettings : IPanelSettings
{
    public string Id { get; set; } = "bm-" + Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public List<BookmarkNode> Items { get; set; } = [];
    public List<FilterTabSettings> FilterTabs { get; set; } = [];

    /// <summary>
    /// Only links are counted, so empty folders add nothing.
    /// </summary>
    [JsonIgnore] public int BookmarkCount => BookmarkNode.Flatten(Items).Count();

    /// <summary>Each bookmark with its folder path — so the module knows which id belongs to which bookmark.</summary>
    public IReadOnlyList<SourceRef> Sources()
    {
        var sources = new List<SourceRef>();
        Collect(Items, []);
        return sources;

        void Collect(IEnumerable<BookmarkNode> nodes, IReadOnlyList<string> folder)
        {
            foreach (var node in nodes)
            {
                // Each level builds a new path list, so siblings never share their parent's path;
                // a link L in folder B inside folder A gets Folder [A, B].
                if (node.IsFolder)
                    Collect(node.Children!, [.. folder, node.Name]);
                else
                    sources.Add(new SourceRef(node.Id, node.Name, node.Url ?? "") { Folder = folder });
            }
        }
    }
}
