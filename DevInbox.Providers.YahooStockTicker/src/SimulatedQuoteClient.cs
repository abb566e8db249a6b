namespace DevInbox.Providers.YahooStockTicker;

/// <summary>
/// Kurse für den Demo-Modus ohne Netz: je Symbol ein Zufallspfad um einen aus dem Symbol
/// abgeleiteten Startkurs, der zugleich als Vortagesschluss gilt. Ein neuer Schritt fällt nur,
/// wenn seit dem letzten Kurs Zeit vergangen ist, so dass gleichzeitige Abfragen denselben Kurs sehen.
/// </summary>
public sealed class SimulatedQuoteClient(TimeProvider time) : IStockQuoteClient
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Walk> _walks = new(StringComparer.Ordinal);

    public Task<IReadOnlyList<StockQuote>> GetQuotesAsync(IReadOnlyList<string> symbols, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(symbols);

        var now = time.GetUtcNow();
        var quotes = new List<StockQuote>();
        lock (_lock)
        {
            foreach (var symbol in symbols.Where(StockSymbols.IsValid).Distinct(StringComparer.Ordinal))
            {
                if (!_walks.TryGetValue(symbol, out var walk))
                {
                    walk = new Walk(symbol, now);
                    _walks[symbol] = walk;
                }
                else if (now > walk.Stamp)
                {
                    walk.Step(now);
                }

                quotes.Add(new StockQuote(symbol, null, Math.Round(walk.Price, walk.Decimals), walk.Open,
                    walk.Currency, null, now, walk.Decimals));
            }
        }

        return Task.FromResult<IReadOnlyList<StockQuote>>(quotes);
    }

    /// <summary>Der Zufallspfad eines Symbols.</summary>
    private sealed class Walk
    {
        private readonly Random _random;

        public Walk(string symbol, DateTimeOffset now)
        {
            // A stable hash (string.GetHashCode differs per process), so each symbol starts at the
            // same price in every run.
            var seed = symbol.Aggregate(17, (h, c) => unchecked(h * 31 + c)) & int.MaxValue;
            _random = new Random(seed);
            var fraction = (decimal)(seed % 10_000) / 10_000m;
            (Open, Decimals, Currency) = symbol switch
            {
                _ when symbol.StartsWith('^') => (5_000m + fraction * 20_000m, 2, (string?)null),
                _ when symbol.EndsWith("=X", StringComparison.Ordinal) => (0.5m + fraction * 1.5m, 4, null),
                _ when symbol.EndsWith(".DE", StringComparison.Ordinal) => (20m + fraction * 250m, 2, "EUR"),
                _ => (20m + fraction * 500m, 2, "USD"),
            };
            Open = Math.Round(Open, Decimals);
            Price = Open;
            Stamp = now;
        }

        public decimal Open { get; }

        public int Decimals { get; }

        public string? Currency { get; }

        public decimal Price { get; private set; }

        public DateTimeOffset Stamp { get; private set; }

        /// <summary>Moves the price by up to ±0.5 %.</summary>
        public void Step(DateTimeOffset now)
        {
            Price *= 1m + (decimal)((_random.NextDouble() - 0.5) / 100);
            Stamp = now;
        }
    }
}
