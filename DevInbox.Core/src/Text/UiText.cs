using System.Globalization;

namespace DevInbox.Core.Text;

/// <summary>
/// German/English text selection by UI culture. German Windows gets German, everything
/// else English. Deliberately no resource infrastructure: two languages, known keys,
/// call sites that stay readable.
/// </summary>
public static class UiText
{
    /// <summary>
    /// Read on every call, so a later change to CurrentUICulture affects later picks. Regional
    /// variants such as de-CH also count as German.
    /// </summary>
    public static bool IsGerman => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";

    /// <summary>English text, or the German correspondence on a German system.</summary>
    public static string Pick(string german, string english) => IsGerman ? german : english;
}
