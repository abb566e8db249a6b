namespace DevInbox.Providers.YahooStockTicker;

/// <summary>Liest aktuelle Kurse zu Börsensymbolen.</summary>
public interface IStockQuoteClient
{
    /// <summary>Fragt alle gültigen Symbole in wenigen Sammelabfragen an. Nicht gefundene Symbole fehlen im Ergebnis.</summary>
    Task<IReadOnlyList<StockQuote>> GetQuotesAsync(IReadOnlyList<string> symbols, CancellationToken ct);
}
