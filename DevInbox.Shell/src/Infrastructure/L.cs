using System.Globalization;
using System.Resources;

namespace DevInbox.Shell.Infrastructure;

/// <summary>
/// The shell's UI text: keys looked up in the shipped string table for the current UI culture.
/// A key the table has no text for shows as itself.
/// </summary>
public static class L
{
    private static readonly ResourceManager Strings = new("DevInbox.Shell.Resources.Strings", typeof(L).Assembly);

    /// <summary>The text of <paramref name="key"/>, or the key itself.</summary>
    public static string T(string key) => Lookup(key) ?? key;

    /// <summary>The text of <paramref name="key"/> with its placeholders filled from <paramref name="args"/>.</summary>
    public static string F(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key), args);

    /// <summary>A detail field or filter label in the UI language (key <c>Field_</c> + label), or the label as given.</summary>
    public static string Field(string label) => Lookup("Field_" + label) ?? label;

    private static string? Lookup(string key)
    {
        try
        {
            return Strings.GetString(key, CultureInfo.CurrentUICulture);
        }
        catch (MissingManifestResourceException)
        {
            // No table in the assembly: every key stands for itself.
            return null;
        }
    }
}
