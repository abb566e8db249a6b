namespace DevInbox.Core.Text;

/// <summary>
/// Splits a keyword setting into individual keywords, separated by whitespace, commas or
/// semicolons. A keyword that contains a space is written in double quotes and becomes one
/// keyword, so <c>urgent "please review", fyi</c> yields three keywords.
/// An unclosed quote swallows the rest of the line.
/// </summary>
public static class KeywordParser
{
    public static IReadOnlyList<string> Parse(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return [];

        var result = new List<string>();
        var current = new System.Text.StringBuilder();

        void Flush()
        {
            var token = current.ToString().Trim();
            // Trimming and skipping empties means repeated separators and "" add nothing.
            // Duplicate keywords are kept.
            if (token.Length > 0) result.Add(token);
            current.Clear();
        }

        var quoted = false;
        foreach (var c in input)
        {
            if (c == '"')
            {
                // Only the closing quote flushes. Text right before an opening quote joins it: x"a
                // b" gives "xa b".
                if (quoted) Flush();
                quoted = !quoted;
            }
            else if (!quoted && c is ',' or ';')
            {
                Flush();
            }
            else if (!quoted && char.IsWhiteSpace(c))
            {
                Flush();
            }
            else
            {
                current.Append(c);
            }
        }

        // Picks up the last token, including the text after an unclosed quote.
        Flush();
        return result;
    }
}
