using System.Text.RegularExpressions;

namespace DevInbox.Providers.YahooStockTicker;

/// <summary>Prüft und zerlegt Börsensymbole, wie sie der Benutzer eingibt.</summary>
public static partial class StockSymbols
{
    /// <summary>
    /// Ein Symbol besteht aus Buchstaben, Ziffern und <c>. ^ = -</c>, z. B. MSFT, SAP.DE, ^GDAXI,
    /// EURUSD=X oder BRK-B; Leerzeichen sind nicht erlaubt.
    /// </summary>
    public static bool IsValid(string? symbol) => symbol is not null && SymbolRegex().IsMatch(symbol);

    /// <summary>
    /// Zerlegt eine Eingabe an Kommas, Semikolons und Leerraum in Symbole in Großbuchstaben, ohne
    /// Doppelte. Ungültige Einträge landen in <paramref name="rejected"/>.
    /// </summary>
    public static IReadOnlyList<string> Parse(string? text, out IReadOnlyList<string> rejected)
    {
        var parts = SeparatorRegex().Split(text ?? string.Empty)
            .Where(p => p.Length > 0)
            .Select(p => p.ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        rejected = [.. parts.Where(p => !IsValid(p))];
        return [.. parts.Where(IsValid)];
    }

    [GeneratedRegex(@"^[A-Za-z0-9.^=\-]+$")]
    private static partial Regex SymbolRegex();

    [GeneratedRegex(@"[,;\s]+")]
    private static partial Regex SeparatorRegex();
}
