using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DevInbox.Shell.Settings;

/// <summary>Import and export of RSS feeds as OPML, the format standard for feed lists.</summary>
/// <remarks>Export writes one outline folder per panel. Import accepts nested outlines without feed URLs
/// as panel folders: each folder becomes its own panel, feeds directly on the top level go into a
/// panel named "Import".</remarks>
public static class Opml
{
    /// <summary>Writes all feeds of all panels as OPML 2.0, one outline folder per panel.</summary>
    public static string Export(IEnumerable<FeedPanelSettings> panels)
    {
        // Panels without feeds still get an empty folder outline.
        var body = new XElement("body");
        foreach (var panel in panels)
        {
            // Folder outlines carry no xmlUrl, which is how Import tells them apart from feeds.
            var group = new XElement("outline",
                new XAttribute("text", panel.Name),
                new XAttribute("title", panel.Name));
            foreach (var feed in panel.Feeds)
                group.Add(new XElement("outline",
                    new XAttribute("type", "rss"),
                    new XAttribute("text", feed.Name),
                    new XAttribute("title", feed.Name),
                    new XAttribute("xmlUrl", feed.Url)));
            body.Add(group);
        }
        var document = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("opml",
                new XAttribute("version", "2.0"),
                new XElement("head", new XElement("title", "Dev Inbox")),
                body));

        var sb = new StringBuilder();
        // The writer is disposed before the builder is read, so all output is flushed first.
        using (var writer = new Utf8StringWriter(sb))
            document.Save(writer);
        return sb.ToString();
    }

    // A StringWriter reports UTF-16 by default; reporting UTF-8 makes the written
    // declaration say encoding="utf-8".
    private sealed class Utf8StringWriter(StringBuilder sb) : StringWriter(sb, CultureInfo.InvariantCulture)
    {
        public override Encoding Encoding => Encoding.UTF8;
    }

    /// <summary>Reads all feeds of an OPML document — nested folders become one panel each,
    /// feeds directly on the top level collect into one panel named "Import".</summary>
    public static IReadOnlyList<FeedPanelSettings> Import(string opml, int refreshMinutes, int maxItems)
    {
        // DTDs are refused and there is no resolver, so the document cannot pull in external
        // entities or files.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(new StringReader(opml), settings);
        var root = XDocument.Load(reader).Root;
        // A document without body throws XmlException, as malformed XML already does in Load.
        var body = root?.Element("body")
            ?? throw new XmlException("OPML without <body>.");

        var result = new List<FeedPanelSettings>();
        // Feeds directly under body collect here; this panel is appended after all folder panels.
        var loose = new FeedPanelSettings { Name = "Import", RefreshMinutes = refreshMinutes, MaxItems = maxItems };
        foreach (var outline in body.Elements("outline"))
        {
            var feed = FeedOf(outline);
            // An outline with an xmlUrl counts as a feed even if it has children; those children
            // are skipped.
            if (feed is not null)
            {
                loose.Feeds.Add(feed);
                continue;
            }
            var folder = new FeedPanelSettings
            {
                Name = (string?)outline.Attribute("title") ?? (string?)outline.Attribute("text") ?? "Import",
                RefreshMinutes = refreshMinutes,
                MaxItems = maxItems,
            };
            // Descendants flattens every nesting depth into this one panel; sub-folders never
            // become panels of their own.
            folder.Feeds.AddRange(outline.Descendants("outline").Select(FeedOf).OfType<FeedSettings>());
            // Folders that hold no feeds are dropped.
            if (folder.Feeds.Count > 0)
                result.Add(folder);
        }
        if (loose.Feeds.Count > 0)
            result.Add(loose);
        return result;
    }

    private static FeedSettings? FeedOf(XElement outline)
    {
        var url = (string?)outline.Attribute("xmlUrl");
        // Outlines without a usable xmlUrl are folders, never feeds.
        if (string.IsNullOrWhiteSpace(url)) return null;
        // The name falls back from title to text to the URL itself.
        return new FeedSettings
        {
            Url = url,
            Name = (string?)outline.Attribute("title") ?? (string?)outline.Attribute("text") ?? url,
        };
    }
}
