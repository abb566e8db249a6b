/*
 * Checks the shell's localized strings. A source scan collects every literal key passed to L.T or
 * L.F in the shell's code with its argument count, and adds keys built at run time from enum
 * names. Each key must resolve in English and German to a text with one distinct numbered
 * placeholder per argument. A second test switches the UI culture and checks that L and UiText
 * follow it. UiCulture sets CultureInfo.CurrentUICulture and restores the previous value on
 * dispose, so one test's culture does not carry into later ones.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;

namespace DevInbox.Tests.Shell;

public class StringTableTests
{
    [Fact]
    public void Every_key_the_shell_names_has_an_English_and_a_German_text_with_a_placeholder_per_argument()
    {
        var keys = KeysNamedInTheShell();
        // A floor on the scan: if it found too few keys, the checks below would pass without
        // testing anything.
        Assert.True(keys.Count > 200);
        var missing = new List<string>();
        foreach (var culture in new[] { "en", "de" })
        {
            using var _ = new UiCulture(culture);
            foreach (var (key, arguments) in keys)
            {
                var text = L.T(key);
                // Counts distinct placeholder numbers, so "{0} of {0}" counts as one and matches a
                // single argument.
                var placeholders = Regex.Matches(text, @"\{(\d+)\}").Select(m => m.Groups[1].Value).Distinct().Count();
                // A text equal to its key means the lookup found no entry for that culture.
                if (text == key || placeholders != arguments) missing.Add($"{culture}: {key} ({placeholders} placeholders, {arguments} arguments)");
            }
        }

        Assert.Empty(missing);
    }

    [Fact]
    public void Switching_the_language_switches_the_text_of_L_and_UiText()
    {
        using (new UiCulture("de"))
        {
            Assert.Equal("heute", L.T("Row_Today"));
            Assert.Equal("Fehler", L.T("Health_Error"));
            Assert.Equal("Ja", UiText.Pick("Ja", "Yes"));
        }

        using (new UiCulture("en"))
        {
            Assert.Equal("today", L.T("Row_Today"));
            Assert.Equal("Error: 3", L.F("Mail_TestFolderFailed", "Error", 3));
            Assert.Equal("Yes", UiText.Pick("Ja", "Yes"));
        }
    }

    /// <summary>Every literal key of an L.T or L.F call in the shell's code with its argument count, and the keys it builds at run time.</summary>
    private static Dictionary<string, int> KeysNamedInTheShell()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "DevInbox.sln"))) root = Path.GetDirectoryName(root)!;
        var keys = new Dictionary<string, int>();
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root, "DevInbox.Shell", "src"), "*.cs", SearchOption.AllDirectories))
        {
            var code = File.ReadAllText(file);
            foreach (Match call in Regex.Matches(code, @"\bL\.(T|F)\("))
            {
                var arguments = Arguments(code, call.Index + call.Length);
                // A key built by concatenation cannot be read from the source, so such calls are
                // skipped; the run-time keys from the two enums are added below instead.
                if (arguments[0].Contains('+')) continue;
                // Every string literal in the first argument counts as a key, so a conditional
                // choosing between two keys registers both. The argument count is the number of
                // remaining arguments.
                foreach (Match literal in Regex.Matches(arguments[0], "\"([^\"]+)\"")) keys[literal.Groups[1].Value] = arguments.Count - 1;
            }
        }

        foreach (var status in Enum.GetNames<HealthStatus>()) keys["Health_" + status] = 0;
        foreach (var type in Enum.GetNames<GitHubPanelType>()) keys["GitHubPanel_Type" + type] = 0;
        return keys;
    }

    /// <summary>The top-level arguments of a call whose opening parenthesis ends just before <paramref name="start"/>.</summary>
    private static List<string> Arguments(string code, int start)
    {
        var arguments = new List<string>();
        var depth = 0;
        var begin = start;
        for (var i = start; i < code.Length; i++)
        {
            switch (code[i])
            {
                case '"':
                    i++;
                    while (code[i] != '"') i += code[i] == '\\' ? 2 : 1;
                    break;
                case '(' or '[' or '{':
                    depth++;
                    break;
                // The when clause lets a ')' at depth zero fall through to the closing case below.
                case ')' or ']' or '}' when depth > 0:
                    depth--;
                    break;
                case ',' when depth == 0:
                    arguments.Add(code[begin..i]);
                    begin = i + 1;
                    break;
                case ')':
                    arguments.Add(code[begin..i]);
                    return arguments;
            }
        }

        return arguments;
    }

    private sealed class UiCulture : IDisposable
    {
        private readonly CultureInfo _previous = CultureInfo.CurrentUICulture;

        public UiCulture(string name) => CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(name);

        public void Dispose() => CultureInfo.CurrentUICulture = _previous;
    }
}
