/*
 * Tests the bookmark provider and the browser bookmark import. A panel's sources turn into rows,
 * and each source with an unusable link becomes its own error instead of failing the whole query.
 * The URL rule adds https to bare hosts and accepts only web schemes. The HTML import turns the
 * Netscape bookmark format into a folder tree, decodes entities, and counts the links it drops.
 */
namespace DevInbox.Tests.Bookmarks;

using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Providers.Bookmarks;

public sealed class BookmarkProviderTests
{
    [Fact]
    public async Task QueryAsync_gives_rows_and_reports_bad_urls_one_by_one()
    {
        var provider = new BookmarkProvider();
        // Each source carries a title and a link. One is a plain row with a folder path, one uses
        // a script scheme, one has an empty title, and one uses FTP, so every outcome appears
        // once.
        var panel = new PanelSource("bm", BookmarkProvider.ProviderId,
        [
            new SourceRef("1", "Docs", "learn.example.com/dotnet") { Folder = ["Dev", "Docs"] },
            new SourceRef("2", "Script", "javascript:alert(1)"),
            new SourceRef("3", "", "http://example.org"),
            new SourceRef("4", "Ftp", "ftp://files.example.org"),
        ]);

        var result = await provider.QueryAsync(panel, new FilterDefinition(), CancellationToken.None);

        // The bare host gains https, and the folder path is joined with " / " into the row's
        // SourceName. The empty title falls back to the host. AbsoluteUri adds the trailing slash,
        // and a source with no folder gives a null SourceName.
        Assert.Collection(result.Items,
            i => Assert.Equal(("Docs", "https://learn.example.com/dotnet", "Dev / Docs"), (i.Title, i.Url, i.SourceName)),
            i => Assert.Equal(("example.org", "http://example.org/", null), (i.Title, i.Url, i.SourceName)));
        // The two rejected links show up as errors keyed by their source ids, in source order,
        // while the other rows still load.
        Assert.Equal(["2", "4"], result.Errors.Select(e => e.SourceId));
        var detail = await provider.GetDetailAsync(result.Items[0], CancellationToken.None);
        // The detail of a row that has a folder lists the folder first, then the site.
        Assert.Equal(["Folder", "Website"], detail.Fields.Select(f => f.Label));
    }

    [Theory]
    [InlineData("example.com", "https://example.com/")]
    [InlineData(" localhost:8080/x ", "https://localhost:8080/x")]
    [InlineData("HTTP://Example.com/A", "http://example.com/A")]
    [InlineData("mailto:me@example.com", null)]
    [InlineData("file:///etc/passwd", null)]
    [InlineData("   ", null)]
    public void TryNormalizeUrl_adds_https_and_rejects_other_schemes(string text, string? expected)
    {
        // The return value must agree with whether a URL is expected, and a rejected input must
        // leave url null. Surrounding spaces are trimmed, and an upper-case scheme and host are
        // lower-cased while the path keeps its case.
        Assert.Equal(expected is not null, BookmarkProvider.TryNormalizeUrl(text, out var url));
        Assert.Equal(expected, url?.AbsoluteUri);
    }

    [Fact]
    public void Parse_imports_browser_file_into_folders_and_links()
    {
        // The fragment uses unclosed DT tags, paragraph tags after DL, a single-quoted HREF, an
        // entity in a folder name and in a query string, an empty folder, a script link and a link
        // without a scheme.
        const string html = """
            <!DOCTYPE NETSCAPE-Bookmark-file-1>
            <TITLE>Bookmarks</TITLE><H1>Bookmarks</H1>
            <DL><p>
              <DT><H3 ADD_DATE="1">Dev &amp; Ops</H3>
              <DL><p>
                <DT><A HREF="https://github.com/" ADD_DATE="1">GitHub</A>
                <DT><H3>Empty</H3>
                <DL><p></DL><p>
                <DT><A HREF="javascript:void(0)">Bookmarklet</A>
              </DL><p>
              <DT><A HREF='https://example.com/a?b=1&amp;c=2'></A>
              <DT><A HREF="example.org">No scheme</A>
            </DL><p>
            """;

        var result = BookmarkHtmlImport.Parse(html);

        // Only the two rejected links are counted: the script link and the link without a scheme.
        // The empty folder is dropped from the tree but not counted. Unlike TryNormalizeUrl, the
        // import does not add https to a bare host.
        Assert.Equal(2, result.Skipped);
        Assert.Collection(result.Items,
            folder =>
            {
                Assert.True(folder.IsFolder);
                Assert.Equal("Dev & Ops", folder.Name);
                var link = Assert.Single(folder.Children);
                Assert.Equal(("GitHub", "https://github.com/", false), (link.Name, link.Url, link.IsFolder));
            },
            link => Assert.Equal(("example.com", "https://example.com/a?b=1&c=2"), (link.Name, link.Url)));
    }
}
