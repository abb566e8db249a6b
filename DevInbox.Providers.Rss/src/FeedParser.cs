/*
 * Turns raw feed bytes into a ParsedFeed of FeedEntry records. Parse first peeks at the root
 * element with hardened reader settings. It sends Atom 1.0 and non-0.9x RSS through
 * SyndicationFeed. RSS 0.9x, RDF and anything the syndication reader rejects go to an XDocument
 * walk that matches elements by local name. Both paths build entries through CreateEntry, which
 * derives the display title, a stable id and the date pair, and both finish with Dedupe so each id
 * appears once.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.ServiceModel.Syndication;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DevInbox.Core.Text;

namespace DevInbox.Providers.Rss;

/// <summary>
/// Разбор RSS/Atom/RDF-ленты в нормализованную модель. Сначала документ читается через
/// System.ServiceModel.Syndication; если тот не справляется, документ разбирается толерантно,
/// через XDocument, только по локальным именам элементов.
///
/// Xml-хардеринг: DTD запрещён, XmlResolver снят, расширение сущностей ограничено.
/// </summary>
public static class FeedParser
{
    private const string AtomNs = "http://www.w3.org/2005/Atom";
    private const string RdfNs = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private const string ContentNs = "http://purl.org/rss/1.0/modules/content/";
    private const string DcNs = "http://purl.org/dc/elements/1.1/";

    /// <summary>Настройки чтения: DTD запрещён, XmlResolver снят, лимит символов из сущностей.</summary>
    public static XmlReaderSettings SafeReaderSettings => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersFromEntities = 1024,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        Async = false,
    };
    /// <summary>
    /// Every reader below wraps a fresh MemoryStream over the same bytes, so the peek, the
    /// syndication attempt and the lenient pass each start at the beginning of the document.
    /// </summary>
    public static ParsedFeed Parse(byte[] data, string feedId)
    {
        ArgumentNullException.ThrowIfNull(data);

        string? root;
        string? rootVersion;
        try
        {
            // MoveToContent skips the declaration and whitespace, so root and rootVersion describe
            // the document element only.
            using var peek = XmlReader.Create(new MemoryStream(data), SafeReaderSettings);
            peek.MoveToContent();
            root = peek.LocalName;
            rootVersion = peek.GetAttribute("version");

            // Atom не из пространства имён Atom 1.0 и RDF с чужим namespace не поддерживаются.
            var namespaceUri = peek.NamespaceURI;
            if (root == "feed" && namespaceUri != AtomNs)
                throw new FeedFormatException("Unsupported feed format (Atom 0.3).");
            if (root == "RDF" && namespaceUri != RdfNs)
                throw new FeedFormatException("Unsupported RDF document.");
        }
        catch (XmlException e)
        {
            // A DOCTYPE also lands here, because DtdProcessing.Prohibit makes the reader throw
            // XmlException. The FeedFormatExceptions thrown above are not XmlExceptions, so they
            // pass through unchanged.
            throw new FeedFormatException("The document is not well-formed XML.", e);
        }

        // An rss root whose version starts with "0.9", for example "0.91", skips the syndication
        // reader. A missing version counts as native.
        var nativeRss = root == "rss" && (rootVersion == null || !rootVersion.StartsWith("0.9", StringComparison.Ordinal));
        if (nativeRss || root == "feed")
        {
            try
            {
                // Only the exception types listed below fall back to the lenient path; any other
                // exception from the syndication reader reaches the caller.
                return ParseWithSyndication(data, feedId);
            }
            catch (Exception e) when (e is XmlException or FormatException or ArgumentException or InvalidOperationException)
            {
                // fall through to the lenient path below
            }
        }

        // Reached for RDF, for RSS 0.9x and after any listed syndication failure; any other root
        // name is rejected, with the name in the message.
        if (root is not ("rss" or "RDF" or "feed"))
            throw new FeedFormatException($"Unknown feed format (root element <{root}>).");
        return ParseLenient(data, feedId);
    }

    /// <summary>Быстрая проверка: корневой элемент документа похож на RSS, Atom или RDF.</summary>
    public static bool LooksLikeFeed(byte[] data)
    {
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(data), SafeReaderSettings);
            reader.MoveToContent();
            // Only the root's local name is checked, not its namespace or version, so a document
            // that Parse rejects as unsupported can still return true here.
            return reader.LocalName is "rss" or "feed" or "RDF";
        }
        catch (XmlException)
        {
            // Malformed XML or a DOCTYPE gives false rather than an exception.
            return false;
        }
    }

    /// <summary>
    /// Maps each SyndicationItem to CreateEntry arguments. Unset dates arrive as
    /// default(DateTimeOffset) and are passed on as null.
    /// </summary>
    private static ParsedFeed ParseWithSyndication(byte[] data, string feedId)
    {
        using var xml = XmlReader.Create(new MemoryStream(data), SafeReaderSettings);
        var feed = SyndicationFeed.Load(xml);
        var entries = new List<FeedEntry>();
        foreach (var item in feed.Items)
        {
            // Prefers the first link with no relationship type or with "alternate", then the first
            // link of any kind; an item with no links gets a null link.
            var alternate = item.Links.FirstOrDefault(l => l.RelationshipType is null or "alternate")?.Uri
                            ?? item.Links.FirstOrDefault()?.Uri;
            // Takes the first author whose Name, or else Email, is non-blank; if there is none,
            // the dc:creator extension is used.
            var creator = item.Authors.Select(a => a.Name ?? a.Email).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a))
                          ?? ReadExtension(item, "creator", DcNs);
            // content:encoded wins; the item's own content is used only when it is a
            // TextSyndicationContent.
            var content = ReadExtension(item, "encoded", ContentNs) ?? (item.Content as TextSyndicationContent)?.Text;
            entries.Add(CreateEntry(feedId, item.Id, item.Title?.Text, alternate?.ToString(), creator,
                item.PublishDate == default ? null : item.PublishDate,
                item.LastUpdatedTime == default ? null : item.LastUpdatedTime,
                item.Summary?.Text, content));
        }
        // A missing feed title becomes the empty string, not null.
        return new ParsedFeed(feed.Title?.Text?.Trim() ?? "", Dedupe(entries));
    }

    private static string? ReadExtension(SyndicationItem item, string name, string ns)
    {
        try
        {
            // Returns the first matching extension read as a string. Read errors yield null, so
            // one unreadable extension does not fail the whole feed.
            return item.ElementExtensions.ReadElementExtensions<string>(name, ns).FirstOrDefault();
        }
        catch (Exception e) when (e is XmlException or SerializationException or InvalidOperationException)
        {
            return null;
        }
    }

    private static ParsedFeed ParseLenient(byte[] data, string feedId)
    {
        XDocument doc;
        try
        {
            using var xml = XmlReader.Create(new MemoryStream(data), SafeReaderSettings);
            doc = XDocument.Load(xml);
        }
        catch (XmlException e)
        {
            throw new FeedFormatException("The document is not well-formed XML.", e);
        }

        // Guards against a null Root so the branches below can assume an element.
        var root = doc.Root ?? throw new FeedFormatException("Empty document.");
        // For rss, both the title and the items come from the first channel child, and the items
        // are empty if there is no channel. For RDF, the items are the root's direct children
        // beside the channel, while the channel still supplies the title.
        return root.Name.LocalName switch
        {
            "feed" => ParseAtom(root, feedId),
            "rss" => ParseRss(root.Elements().FirstOrDefault(e => e.Name.LocalName == "channel") ?? root,
                root.Elements().FirstOrDefault(e => e.Name.LocalName == "channel")?.Elements() ?? [], feedId),
            "RDF" => ParseRss(root.Elements().FirstOrDefault(e => e.Name.LocalName == "channel") ?? root, root.Elements(), feedId),
            _ => throw new FeedFormatException("Unknown feed format."),
        };
    }

    /// <summary>
    /// Only elements in itemContainer whose local name is item, in any namespace, become entries.
    /// </summary>
    private static ParsedFeed ParseRss(XElement channel, IEnumerable<XElement> itemContainer, string feedId)
    {
        var entries = new List<FeedEntry>();
        foreach (var item in itemContainer.Where(e => e.Name.LocalName == "item"))
        {
            // Falls back to the rdf:about attribute in the RDF namespace when there is no
            // non-blank guid.
            var rawId = Child(item, "guid") ?? item.Attribute(XName.Get("about", RdfNs))?.Value;
            // pubDate is tried before dc:date. An unparseable value gives null, and CreateEntry
            // then falls back to updated.
            var date = ParseDate(Child(item, "pubDate") ?? Child(item, "date", DcNs));
            // Only an updated element in the Atom namespace counts; summary and content are passed
            // on as raw text.
            entries.Add(CreateEntry(feedId, rawId,
                title: Child(item, "title"),
                link: Child(item, "link"),
                author: Child(item, "creator", DcNs) ?? Child(item, "author"),
                published: date,
                updated: ParseDate(Child(item, "updated", AtomNs)),
                summary: Child(item, "description"),
                content: Child(item, "encoded", ContentNs)));
        }
        return new ParsedFeed(Child(channel, "title")?.Trim() ?? "", Dedupe(entries));
    }

    /// <summary>
    /// Reached only when the syndication reader failed on an Atom 1.0 document.
    /// </summary>
    private static ParsedFeed ParseAtom(XElement feed, string feedId)
    {
        var entries = new List<FeedEntry>();
        foreach (var item in feed.Elements().Where(e => e.Name.LocalName == "entry"))
        {
            // OrderBy is stable, so the first link without rel or with rel="alternate" wins in
            // document order; other links count only when none of those exist.
            var link = item.Elements().Where(e => e.Name.LocalName == "link")
                .OrderBy(e => (string?)e.Attribute("rel") is null or "alternate" ? 0 : 1) // alternate first
                .Select(e => (string?)e.Attribute("href")).FirstOrDefault();
            // Only the name of the first author element is used.
            var author = item.Elements().FirstOrDefault(e => e.Name.LocalName == "author")
                ?.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value;
            // published falls back to issued, and updated to modified, when the first element is
            // absent or blank.
            entries.Add(CreateEntry(feedId,
                rawId: Child(item, "id"),
                title: Child(item, "title"),
                link: link,
                author: author,
                published: ParseDate(Child(item, "published") ?? Child(item, "issued")),
                updated: ParseDate(Child(item, "updated") ?? Child(item, "modified")),
                summary: Child(item, "summary"),
                content: Child(item, "content")));
        }
        return new ParsedFeed(Child(feed, "title")?.Trim() ?? "", Dedupe(entries));
    }

    /// <summary>
    /// Looks only at the first child with the given local name, and namespace when one is given.
    /// Its Value joins all descendant text, so nested markup is flattened, and blank text gives
    /// null even if a later sibling has text.
    /// </summary>
    private static string? Child(XElement parent, string localName, string? ns = null)
    {
        var value = parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName
            && (ns is null || e.Name.NamespaceName == ns))?.Value;
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    internal static FeedEntry CreateEntry(string feedId, string? rawId, string? title, string? link, string? author,
        DateTimeOffset? published, DateTimeOffset? updated, string? summary, string? content)
    {
        // The title's markup is reduced to plain text on one line. If nothing is left, the plain
        // text of the summary or content goes through HtmlText.FirstLine with 120 as the limit.
        var displayTitle = HtmlText.ToPlainText(title).Replace('\n', ' ').Trim();
        if (displayTitle.Length == 0)
            displayTitle = HtmlText.FirstLine(HtmlText.ToPlainText(summary ?? content), 120);

        // The id is the raw id if present, then the link, then a hash of the title and date; for
        // example, an item without a guid but with a link uses the trimmed link.
        var id = !string.IsNullOrWhiteSpace(rawId) ? rawId.Trim()
            : !string.IsNullOrWhiteSpace(link) ? link.Trim()
            : HashId(displayTitle, published ?? updated);

        // updatedAt is kept only when there is no published time or updated is strictly later;
        // equal times give null.
        DateTimeOffset? updatedAt = updated is { } u && (published is null || u > published.Value) ? u : null;

        // The feed id prefix keeps ids from different feeds apart. Because published falls back to
        // updated, an item with only an updated time reports that time in both fields.
        return new FeedEntry(feedId + ":" + id, displayTitle, link?.Trim(), author?.Trim(),
            published ?? updated, updatedAt, summary, content);
    }

    private static string HashId(string title, DateTimeOffset? date)
    {
        // The date is converted to UTC in round-trip form, so the same instant written with
        // different offsets hashes alike. With no date the key ends in a bare "|", so dateless
        // items with the same title get the same id and Dedupe keeps only the first.
        var key = title + "|" + (date?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) ?? "");
        // Keeps the first 32 lowercase hex characters, which is 128 bits of the digest.
        return "sha256-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 32);
    }

    private static List<FeedEntry> Dedupe(List<FeedEntry> entries)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // HashSet.Add returns false for an id already seen, so the first occurrence of each id
        // survives and the original order is kept.
        return entries.Where(e => seen.Add(e.Id)).ToList();
    }

    /// <summary>
    /// Returns null for blank or unparseable text. Besides the fixed formats below, anything
    /// DateTimeOffset.TryParse accepts under the invariant culture also parses.
    /// </summary>
    public static DateTimeOffset? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var text = value.Trim();
        // Zone names are matched case-insensitively after a space, and the first match in table
        // order is used; for example, "10:00:00 EST" becomes "10:00:00 -0500", keeping the space.
        foreach (var (name, offset) in ZoneNames)
        {
            if (text.EndsWith(" " + name, StringComparison.OrdinalIgnoreCase))
            {
                text = string.Concat(text.AsSpan(0, text.Length - name.Length), offset.AsSpan());
                break;
            }
        }

        // A comma in the first ten characters is taken to end a weekday prefix such as "Mon,",
        // which is dropped together with the comma.
        var comma = text.IndexOf(',', StringComparison.Ordinal);
        if (comma > 0 && comma < 10)
            text = text.Substring(comma + 1).Trim();

        // AssumeUniversal makes text without an offset, as in the "d MMM yyyy HH:mm:ss" format,
        // parse as UTC.
        const DateTimeStyles styles = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal;
        foreach (var format in new[]
                 {
                     "d MMM yyyy HH:mm:ss zzz", "d MMM yyyy HH:mm:ss zzzz", "d MMM yyyy HH:mm zzz",
                     "d MMM yyyy HH:mm:ss", "d MMM yy HH:mm:ss zzz", "d MMM yyyy HH:mm:ss 'GMT'",
                 })
        {
            // Each exact format is tried on the colon-normalized text, and the first success wins.
            if (DateTimeOffset.TryParseExact(NormalizeOffset(text), format, CultureInfo.InvariantCulture, styles, out var exact))
                return exact;
        }

        // The general fallback gets the text without colon normalization.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, styles, out var parsed) ? parsed : null;
    }

    private static string NormalizeOffset(string s)
    {
        // Only a string that ends in a sign and four ASCII digits changes; for example, a trailing
        // "-0500" becomes "-05:00".
        if (s.Length > 5 && (s[s.Length - 5] == '+' || s[s.Length - 5] == '-')
            && s.Substring(s.Length - 4).All(char.IsAsciiDigit))
            return string.Concat(s.AsSpan(0, s.Length - 2), ":".AsSpan(), s.AsSpan(s.Length - 2));
        return s;
    }

    /// <summary>
    /// Each name is matched with a leading space, so "UT" never matches text ending in "UTC", and
    /// "Z" never matches "MEZ".
    /// </summary>
    private static readonly (string Name, string Offset)[] ZoneNames =
    [
        ("UT", "+0000"), ("UTC", "+0000"), ("GMT", "+0000"), ("Z", "+0000"),
        ("EST", "-0500"), ("EDT", "-0400"), ("CST", "-0600"), ("CDT", "-0500"),
        ("MST", "-0700"), ("MDT", "-0600"), ("PST", "-0800"), ("PDT", "-0700"),
        ("CET", "+0100"), ("CEST", "+0200"), ("MEZ", "+0100"), ("MESZ", "+0200"),
    ];
}
