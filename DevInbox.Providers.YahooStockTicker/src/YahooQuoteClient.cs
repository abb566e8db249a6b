/*
 * Fetches quotes from Yahoo Finance's spark endpoint. GetQuotesAsync filters and deduplicates the
 * symbols, splits them into batches of at most 20, and sends one GET per batch, one after another,
 * through GetAsync. GetAsync enforces a timeout and a size limit and turns HTTP and network
 * failures into StockQuoteException. ReadLimitedAsync streams the body under the same limit. Parse
 * turns each JSON reply into StockQuote records through ToQuote, which reads optional fields with
 * the String and Number helpers so that missing or mistyped values don't throw.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DevInbox.Providers.YahooStockTicker;

/// <summary>Liest Kurse über den öffentlichen, schlüssellosen Spark-Endpunkt von Yahoo Finance.</summary>
public sealed partial class YahooQuoteClient : IStockQuoteClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly YahooQuoteOptions _options;

    public YahooQuoteClient(IHttpClientFactory httpClientFactory, YahooQuoteOptions options)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
    }

    public async Task<IReadOnlyList<StockQuote>> GetQuotesAsync(
        IReadOnlyList<string> symbols,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(symbols);

        var result = new List<StockQuote>();
        // Invalid symbols are dropped silently. Distinct is ordinal, so "aapl" and "AAPL" stay
        // separate entries; the provider uppercases addresses before calling.
        var valid = symbols
            .Where(StockSymbols.IsValid)
            .Distinct(StringComparer.Ordinal);

        // The batch size is clamped to 1..20, so 0 becomes 1 and 50 becomes 20. With 45 symbols
        // and a size of 20, this sends three requests in sequence.
        foreach (var batch in valid.Chunk(Math.Clamp(_options.BatchSize, 1, 20)))
        {
            // Each symbol is percent-encoded on its own, while the commas that join them stay
            // literal.
            var joined = string.Join(',', batch.Select(Uri.EscapeDataString));
            // A BaseUrl whose path lacks a trailing slash has its last segment replaced by this
            // relative path, as Uri resolves relative references.
            var uri = new Uri(_options.BaseUrl, $"v7/finance/spark?symbols={joined}&range=1d&interval=1d");
            var json = await GetAsync(uri, ct).ConfigureAwait(false);
            // A null body means HTTP 404, so that batch adds nothing and its symbols are simply
            // absent. A StockQuoteException from any batch aborts the whole call and discards the
            // quotes already gathered.
            if (json is null) continue;

            result.AddRange(Parse(json));
        }

        return result;
    }

    /// <summary>Liest das Antwortformat von `v7/finance/spark`.</summary>
    internal static IReadOnlyList<StockQuote> Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A reply without an array at spark.result yields an empty list rather than an error.
            if (!root.TryGetProperty("spark", out var spark) ||
                !spark.TryGetProperty("result", out var results) ||
                results.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            var quotes = new List<StockQuote>();
            foreach (var entry in results.EnumerateArray())
            {
                if (!entry.TryGetProperty("response", out var responses) ||
                    responses.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                var requested = String(entry, "symbol");
                // Per entry, only the first response whose meta produces a quote is kept; the
                // break skips the rest.
                foreach (var response in responses.EnumerateArray())
                {
                    if (!response.TryGetProperty("meta", out var meta)) continue;

                    if (ToQuote(meta, requested) is { } quote)
                    {
                        quotes.Add(quote);
                        break;
                    }
                }
            }

            return quotes;
        }
        catch (JsonException ex)
        {
            // Malformed JSON surfaces as StockQuoteException, the same type the HTTP failures use.
            throw new StockQuoteException("Unexpected response from Yahoo Finance.", ex);
        }
    }

    private static StockQuote? ToQuote(JsonElement meta, string? requested)
    {
        // The symbol in meta wins over the requested one. The result is uppercased below, so
        // "aapl" comes out as "AAPL".
        var symbol = String(meta, "symbol") ?? requested;
        if (string.IsNullOrEmpty(symbol)) return null;

        // Ohne Kurs kein Eintrag.
        if (Number(meta, "regularMarketPrice") is not { } price) return null;

        // The seconds must lie strictly between 0 and 100 billion, or the market time stays null.
        // For example, 1700000000 becomes a timestamp, but 0 or a negative value does not. The
        // cast drops any fractional part.
        var marketTime = Number(meta, "regularMarketTime") is { } seconds && seconds is > 0 and < 100_000_000_000
            ? DateTimeOffset.FromUnixTimeSeconds((long)seconds)
            : (DateTimeOffset?)null;

        // A missing priceHint, or one outside 0..8, falls back to two decimals; a hint of 4 gives
        // four.
        var decimals = Number(meta, "priceHint") is { } hint and >= 0 and <= 8
            ? (int)hint
            : 2;

        // The name prefers longName over shortName, and the previous close prefers
        // chartPreviousClose over previousClose. Currency and exchange stay null when absent.
        return new StockQuote(
            symbol.ToUpperInvariant(),
            CleanName(String(meta, "longName") ?? String(meta, "shortName")),
            price,
            Number(meta, "chartPreviousClose") ?? Number(meta, "previousClose"),
            String(meta, "currency"),
            String(meta, "fullExchangeName") ?? String(meta, "exchangeName"),
            marketTime,
            decimals);
    }

    private static string? CleanName(string? name)
    {
        // Null, empty or whitespace-only names become null. Otherwise each run of whitespace
        // collapses to one space, so " Apple\n  Inc. " becomes "Apple Inc.".
        if (string.IsNullOrWhiteSpace(name)) return null;

        return SpacesRegex().Replace(name.Trim(), " ");
    }

    /// <summary>
    /// Returns null when the property is missing or isn't a JSON string, so a numeric value is
    /// ignored instead of throwing.
    /// </summary>
    private static string? String(JsonElement element, string name)
        => element.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    /// <summary>
    /// Returns null for a missing property, a non-number, or a number outside decimal's range such
    /// as 1e400.
    /// </summary>
    private static decimal? Number(JsonElement element, string name)
        => element.TryGetProperty(name, out var property) &&
           property.ValueKind == JsonValueKind.Number &&
           property.TryGetDecimal(out var value)
            ? value
            : null;

    private async Task<string?> GetAsync(Uri uri, CancellationToken ct)
    {
        // Cancelling ct and reaching Timeout both cancel the request through this linked source;
        // the catch below tells the two apart by checking ct.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_options.Timeout);

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        var client = _httpClientFactory.CreateClient("DevInbox.YahooStockTicker");
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the size checks below
            // run before the body is buffered.
            using var response = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            if (!response.IsSuccessStatusCode)
            {
                throw new StockQuoteException(response.StatusCode == HttpStatusCode.TooManyRequests
                    ? "Yahoo Finance: too many requests (HTTP 429). Try a longer refresh interval."
                    : string.Create(CultureInfo.InvariantCulture, $"Yahoo Finance: HTTP {(int)response.StatusCode}."));
            }

            var contentLength = response.Content.Headers.ContentLength;
            // Content-Length is only a first check; a missing or understated header is still
            // caught while reading.
            if (contentLength.GetValueOrDefault() > _options.MaxResponseBytes && contentLength is not null)
                throw new StockQuoteException("Yahoo Finance: response too large.");

            return await ReadLimitedAsync(response.Content, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Reached only when the timeout fired and the caller did not cancel. A caller's
            // cancellation propagates unchanged as OperationCanceledException.
            throw new StockQuoteException(string.Create(CultureInfo.InvariantCulture, $"Yahoo Finance: timeout after {_options.Timeout.TotalSeconds:0} s."), ex);
        }
        catch (HttpRequestException ex)
        {
            // HttpRequestError puts the failure category, such as a name-resolution or connection
            // error, into the message.
            throw new StockQuoteException($"Yahoo Finance: connection failed ({ex.HttpRequestError}).", ex);
        }
    }

    private async Task<string> ReadLimitedAsync(HttpContent content, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];

        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            // The limit is checked before each write, so the buffer never exceeds
            // MaxResponseBytes. With a limit of 1,000,000 and full 16 KiB reads, 61 chunks hold
            // 999,424 bytes, and the 62nd chunk throws.
            if (buffer.Length + read > _options.MaxResponseBytes)
                throw new StockQuoteException("Yahoo Finance: response too large.");

            buffer.Write(chunk, 0, read);
        }
        // GetBuffer can be longer than the written data, hence the explicit length.
        return System.Text.Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex SpacesRegex();
}
