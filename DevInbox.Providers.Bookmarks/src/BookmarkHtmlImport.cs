namespace DevInbox.Providers.Bookmarks;

using System.Net;
using System.Text.RegularExpressions;

using DevInbox.Core.Text;

/// <summary>An imported bookmark collection plus the number of entries that were skipped.</summary>
/// <param name="Items">Imported root items.</param>
/// <param name="Skipped">How many invalid entries were skipped.</param>
public sealed record BookmarkImportResult(IReadOnlyList<ImportedBookmark> Items, int Skipped);

/// <summary>Parser for bookmark files in the Netscape format used by all major browsers.</summary>
public static partial class BookmarkHtmlImport
{
    /// <summary>Parses the HTML bookmark format of Chromium browsers, Firefox, and Safari.</summary>
    public static BookmarkImportResult Parse(string html)
    {
        ArgumentNullException.ThrowIfNull(html);

        // The root is never popped, so entries still have a folder after unbalanced closing tags.
        var root = new Folder(string.Empty);
        var stack = new Stack<Folder>();
        stack.Push(root);
        // A heading's folder waits here until the next list opens; that list becomes its contents.
        Folder? pending = null;
        var skipped = 0;

        foreach (Match match in Token().Matches(html))
        {
            if (match.Groups["h3"].Success)
            {
                pending = new Folder(Text(match.Groups["h3"].Value));
                stack.Peek().Children.Add(pending);
            }
            else if (match.Groups["a"].Success)
            {
                var hrefMatch = Href().Match(match.Groups["attrs"].Value);
                var href = WebUtility.HtmlDecode(hrefMatch.Success ? hrefMatch.Groups["v"].Value : string.Empty);
                if (BookmarkProvider.TryNormalizeUrl(href, out var resolved) && href.Contains("://", StringComparison.Ordinal))
                {
                    var name = Text(match.Groups["a"].Value);
                    stack.Peek().Children.Add(new Link(string.IsNullOrWhiteSpace(name) ? resolved!.Host : name, resolved!.AbsoluteUri));
                }
                else
                {
                    skipped++;
                }
            }
            else if (match.Groups["open"].Success)
            {
                // The first list without a heading is the top level and fills the root itself.
                // Later ones get an unnamed folder.
                if (pending is not null)
                {
                    stack.Push(pending);
                    pending = null;
                }
                else if (stack.Count > 1 || root.Opened)
                {
                    // A list without its own heading is collected in an unnamed folder.
                    stack.Push(new Folder(string.Empty));
                }

                root.Opened = true;
            }
            else if (match.Groups["close"].Success && stack.Count > 1)
            {
                var folder = stack.Pop();
                // An unnamed folder was never added to its parent, so its children survive only
                // through this merge.
                if (folder.Name.Length == 0)
                {
                    // Merge lists without their own name in the parent folder.
                    stack.Peek().Children.AddRange(folder.Children);
                }
            }
        }

        IReadOnlyList<ImportedBookmark> items = [.. root.Children.Select(Convert).OfType<ImportedBookmark>()];
        return new BookmarkImportResult(items, skipped);
    }

    private static ImportedBookmark? Convert(Node node)
    {
        // Folders with no link below them are dropped recursively. An empty name is shown as "?".
        return node switch
        {
            Link link => new ImportedBookmark(link.Name, link.Url),
            Folder folder when folder.Children.Select(Convert).OfType<ImportedBookmark>().ToList() is { Count: > 0 } children =>
                new ImportedBookmark(folder.Name.Length == 0 ? "?" : folder.Name, null, children),
            _ => null
        };
    }

    private static string Text(string html)
    {
        // Tags are removed before decoding, so an escaped "&lt;b&gt;" stays visible as text.
        return WebUtility.HtmlDecode(Tags().Replace(html, string.Empty)).Trim();
    }

    /// <summary>
    /// Singleline lets the lazy bodies span line breaks. Each body ends at its first closing tag,
    /// and other tags are ignored.
    /// </summary>
    [GeneratedRegex("<H3\\b[^>]*>(?<h3>.*?)</H3\\s*>|<A\\b(?<attrs>[^>]*)>(?<a>.*?)</A\\s*>|(?<open><DL\\b[^>]*>)|(?<close></DL\\s*>)", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Token();

    [GeneratedRegex("\\bHREF\\s*=\\s*(?:\"(?<v>[^\"]*)\"|'(?<v>[^']*)'|(?<v>[^\\s>]+))", RegexOptions.IgnoreCase)]
    private static partial Regex Href();

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex Tags();

    /// <summary>A node of an imported bookmark folder tree.</summary>
    private abstract record Node(string Name);

    /// <summary>A bookmark with its destination URL.</summary>
    private sealed record Link(string Name, string Url) : Node(Name);

    /// <summary>A bookmark folder with its children.</summary>
    private sealed record Folder(string Name) : Node(Name)
    {
        public List<Node> Children { get; } = [];

        /// <summary>Whether its own <c>&lt;DL&gt;</c> has already been seen.</summary>
        public bool Opened { get; set; }
    }
}
