/*
 * Turns a panel's ticker sources into quote items. QueryAsync validates each source's address,
 * fetches all valid symbols in one call to IStockQuoteClient, and matches the returned quotes back
 * to the sources without regard to case. Each valid source becomes either a WorkItem built by
 * ToWorkItem or a SourceError; each invalid one becomes a SourceError. GetDetailAsync builds the
 * detail fields from the item alone, without a network call. CheckHealthAsync reports healthy
 * without checking anything.
 */
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;

namespace DevInbox.Providers.YahooStockTicker;

/// <summary>Anbieter für Börsentitel: ein Panel je Ticker, ein Eintrag mit Kurs und Veränderung.</summary>
public sealed class YahooStockTickerProvider : ISourceProvider
{
    public const string ProviderId = "stockticker";

    private readonly IStockQuoteClient _client;

    public YahooStockTickerProvider(IStockQuoteClient client)
    {
        _client = client;
    }

    public string Id => ProviderId;

    public string DisplayName => UiText.Pick("Börsenticker", "Stock ticker");

    public ProviderKind Kind => ProviderKind.Quote;

    public FilterSchema FilterSchema => FilterSchema.Quote;

    public async Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition? filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Invalid addresses are never sent to the client; they are reported as errors below.
        var wanted = source.Sources.Where(s => StockSymbols.IsValid(s.Address)).ToList();
        var errors = source.Sources
            .Except(wanted)
            .Select(s => new SourceError(s.Id, s.Name, UiText.Pick("Kein gültiges Tickersymbol.", "Not a valid ticker symbol.")))
            .ToList();

        // With no valid symbol, the client isn't called at all.
        if (wanted.Count == 0) return new QueryResult([], errors);

        IReadOnlyList<StockQuote> quotes;
        try
        {
            // Addresses are uppercased before the call, so a lowercase and an uppercase spelling
            // of one symbol reach the client identically.
            quotes = await _client
                .GetQuotesAsync(wanted.Select(s => s.Address.ToUpperInvariant()).ToList(), ct)
                .ConfigureAwait(false);
        }
        catch (StockQuoteException ex)
        {
            // A client failure gives every valid source the same message, next to the earlier
            // invalid-symbol errors, and yields no items.
            return new QueryResult([], errors.Concat(wanted.Select(s =>
                new SourceError(s.Id, s.Name, ex.Message))).ToList());
        }

        // For duplicate symbols the first quote is kept. The case-insensitive keys let a lowercase
        // address such as "msft" find the uppercased quote symbol "MSFT".
        var bySymbol = quotes
            .GroupBy(q => q.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var items = new List<WorkItem>();
        foreach (var symbol in wanted)
        {
            // A symbol Yahoo didn't return, including one from a batch dropped on HTTP 404,
            // becomes a "not found" error.
            if (bySymbol.TryGetValue(symbol.Address, out var quote))
            {
                items.Add(ToWorkItem(symbol, quote));
            }
            else
            {
                errors.Add(new SourceError(symbol.Id, symbol.Name,
                    UiText.Pick("Symbol nicht gefunden.", "Symbol not found.")));
            }
        }

        return new QueryResult(items, errors);
    }

    public Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);

        var fields = new List<DetailField> { new("Symbol", item.Title) };
        if (item.Quote is { } q)
        {
            fields.Add(new DetailField("Price", q.PriceWithCurrency));
            fields.Add(new DetailField("Change", q.ChangeText));
            // The previous close is recovered as price minus change; for example, a price of 105
            // and a change of 5 give 100.
            fields.Add(new DetailField("PreviousClose", q.FormatNumber(q.Price - q.Change)));
        }
        if (!string.IsNullOrEmpty(item.SourceName))
        {
            fields.Add(new DetailField("Exchange", item.SourceName));
        }
        fields.Add(DetailField.ForDate("Date", item.Timestamp));

        return Task.FromResult(new ItemDetail(item, fields, null, item.Author));
    }

    public Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct)
        => Task.FromResult(ProviderHealth.Ok);

    /// <summary>
    /// The timestamp falls back to the current time when no valid market time came back, and the
    /// title is the uppercased address. The company name also fills the preview and the search
    /// text.
    /// </summary>
    private static WorkItem ToWorkItem(SourceRef symbol, StockQuote quote) => new(ProviderId, symbol.Id, symbol.Id, symbol.Address.ToUpperInvariant(), quote.MarketTime ?? DateTimeOffset.UtcNow, quote.Name, QuoteUrl(quote.Symbol), true, [])
        {
            Quote = new QuoteInfo(quote.Price, quote.Change, quote.ChangePercent, quote.Currency, quote.Decimals),
            SourceName = quote.Exchange,
            Preview = quote.Name,
            SearchText = quote.Name
        };

    /// <summary>Adresse der Yahoo-Finance-Seite zu einem Symbol.</summary>
    public static string QuoteUrl(string symbol)
        => "https://finance.yahoo.com/quote/" + Uri.EscapeDataString(symbol);
}
