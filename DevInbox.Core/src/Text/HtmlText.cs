using System.Net;
using System.Text.RegularExpressions;

namespace DevInbox.Core.Text;

/// <summary>
/// Turns mail body content into readable text.
/// </summary>
public static partial class HtmlText
{
    /// <summary>Renders HTML as text: tags gone, entities decoded, block breaks kept as line breaks.</summary>
    public static string ToPlainText(string? html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;

        try
        {
            // Drops script, style and head content before tags are stripped, or their text would
            // remain. The space keeps the neighbouring words apart.
            var text = InvisibleBlocks().Replace(html, " ");
            // Must run before Tags strips the markup that marks block ends.
            text = BlockBreaks().Replace(text, "\n");
            text = Tags().Replace(text, string.Empty);
            // Decoding happens after stripping, so an encoded "&lt;b&gt;" stays visible text.
            text = WebUtility.HtmlDecode(text);
            // Runs after decoding because &nbsp; only becomes U+00A0 here.
            text = HorizontalSpace().Replace(text, " ");
            text = SpaceAroundBreaks().Replace(text, "\n");
            // Three or more breaks collapse to a single blank line.
            text = ManyBreaks().Replace(text, "\n\n");
            return text.Trim();
        }
        catch (RegexMatchTimeoutException)
        {
            // Each pattern has a one-second timeout. The fallback is decoded HTML with its tags
            // still in place.
            return WebUtility.HtmlDecode(html);
        }
    }

    /// <summary>First non-empty line, capped at <paramref name="maxLength"/> characters.</summary>
    public static string FirstLine(string? text, int maxLength = 200)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length > 0)
                return line.Length <= maxLength ? line : string.Concat(line.AsSpan(0, maxLength), "…");
        }

        return string.Empty;
    }

    /// <summary>
    /// Renders plain text as minimal HTML for the body pane, escaping everything so a mail
    /// cannot inject markup.
    /// </summary>
    public static string TextToHtml(string? text)
    {
        var body = new System.Text.StringBuilder("<pre style=\"white-space:pre-wrap;font-family:Segoe UI,sans-serif;font-size:10pt\">");
        body.Append(WebUtility.HtmlEncode(text));
        body.Append("</pre>");
        return body.ToString();
    }

    // Detection is limited to src/background attributes and CSS URLs, not arbitrary hrefs or
    // plain text links.
    public static bool HasRemoteResources(string? html) =>
        !string.IsNullOrEmpty(html) && RemoteResource().IsMatch(html);

    /// <summary>
    /// The backreference makes the closing tag match the opening name. Singleline lets the block
    /// span lines.
    /// </summary>
    [GeneratedRegex(@"<(script|style|head)[^>]*>.*?</\1\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline, 1000)]
    private static partial Regex InvisibleBlocks();

    [GeneratedRegex(@"<\s*(br|/p|/div|/li|/tr|/h[1-6]|/blockquote)\b[^>]*>", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex BlockBreaks();

    [GeneratedRegex(@"<[^>]*>", RegexOptions.None, 1000)]
    private static partial Regex Tags();

    [GeneratedRegex(@"[ \t\r\f\v\u00A0]+", RegexOptions.None, 1000)]
    private static partial Regex HorizontalSpace();

    [GeneratedRegex(@" *\n *", RegexOptions.None, 1000)]
    private static partial Regex SpaceAroundBreaks();

    [GeneratedRegex(@"\s*\n\s*\n\s*", RegexOptions.None, 1000)]
    private static partial Regex ManyBreaks();

    /// <summary>
    /// Quotes are optional. Only http and https URLs count.
    /// </summary>
    [GeneratedRegex(@"(src|background)\s*=\s*[""']?\s*https?:|url\(\s*[""']?\s*https?:",
        RegexOptions.IgnoreCase, 1000)]
    private static partial Regex RemoteResource();
}
