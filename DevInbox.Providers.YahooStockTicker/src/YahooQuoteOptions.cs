namespace DevInbox.Providers.YahooStockTicker;

/// <summary>Einstellungen für <see cref="YahooQuoteClient"/>.</summary>
public sealed class YahooQuoteOptions
{
    /// <summary>Basisadresse der Yahoo-Finance-Abfragen; die Pfade werden relativ dazu gebildet.</summary>
    public Uri BaseUrl { get; init; } = new("https://query1.finance.yahoo.com/");

    /// <summary>Symbole je Sammelabfrage (der Client begrenzt auf 1..20).</summary>
    public int BatchSize { get; init; } = 20;

    /// <summary>Zeitlimit je Abfrage.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Größte angenommene Antwort in Bytes.</summary>
    public long MaxResponseBytes { get; init; } = 1024 * 1024;
}
