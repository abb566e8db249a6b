namespace DevInbox.Providers.YahooStockTicker;

/// <summary>Ein Kurs zu einem Börsensymbol, wie ihn die Quelle liefert.</summary>
/// <param name="Symbol">Das Symbol in Großbuchstaben, z. B. MSFT.</param>
/// <param name="Name">Der Name des Titels, falls bekannt.</param>
/// <param name="Price">Der letzte Kurs.</param>
/// <param name="PreviousClose">Der Schlusskurs des Vortags, falls bekannt.</param>
/// <param name="Currency">Die Währung des Kurses, falls bekannt.</param>
/// <param name="Exchange">Der Name der Börse, falls bekannt.</param>
/// <param name="MarketTime">Der Zeitpunkt des Kurses, falls bekannt.</param>
/// <param name="Decimals">Die Nachkommastellen für die Anzeige.</param>
public sealed record StockQuote(
    string Symbol,
    string? Name,
    decimal Price,
    decimal? PreviousClose,
    string? Currency,
    string? Exchange,
    DateTimeOffset? MarketTime,
    int Decimals)
{
    /// <summary>Veränderung zum Vortagesschluss; 0 ohne Vortagesschluss.</summary>
    public decimal Change => PreviousClose is { } close ? Price - close : 0m;

    /// <summary>Veränderung in Prozent des Vortagesschlusses; 0 ohne (oder bei 0 als) Vortagesschluss.</summary>
    public decimal ChangePercent => PreviousClose is { } close && close != 0m ? Change / close * 100m : 0m;
}
