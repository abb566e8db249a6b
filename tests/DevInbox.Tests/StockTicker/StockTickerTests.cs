/*
 * Checks the stock ticker provider against a fake HTTP handler that gives one fixed status and
 * body to every request and records each request URI. Query tests trace symbol validation, the
 * single batched spark request, per-symbol price and change, and how a failed or malformed reply
 * is spread as an error over every requested symbol. Detail tests reuse an item from a query.
 * Further tests cover symbol parsing and a simulated client driven by a fake clock, whose quotes
 * stay at the previous close until the clock is advanced.
 */
namespace DevInbox.Tests.StockTicker;

using System.Net;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Providers.YahooStockTicker;
using Microsoft.Extensions.Time.Testing;

public sealed class StockTickerTests
{
    /// <summary>
    /// MSFT has a previous close of 410 and a price of 412.5, and NOPE has an empty response array,
    /// which must come out as not found. The doubled space in longName is expected to be collapsed
    /// in the item's Author.
    /// </summary>
    private const string Spark = """
        {"spark":{"result":[
          {"symbol":"MSFT","response":[{"meta":{"currency":"USD","symbol":"MSFT","fullExchangeName":"NasdaqGS",
            "regularMarketPrice":412.5,"regularMarketTime":1765800000,"chartPreviousClose":410,"priceHint":2,
            "longName":"Microsoft  Corporation"}}]},
          {"symbol":"NOPE","response":[]}],"error":null}}
        """;

    /// <summary>
    /// Holds every URI the handler sees, in order, so a test can assert that exactly one batched
    /// request was sent.
    /// </summary>
    private readonly List<Uri> _requests = [];

    /// <summary>
    /// The loopback base URL never leaves the process, because the fake handler answers every
    /// request itself.
    /// </summary>
    private YahooStockTickerProvider Provider(HttpStatusCode status, string body = Spark)
    {
        var handler = new Handler(request =>
        {
            _requests.Add(request.RequestUri!);
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        });
        return new(new YahooQuoteClient(new Factory(handler), new YahooQuoteOptions { BaseUrl = new("http://127.0.0.1/") }));
    }

    /// <summary>
    /// Uses each symbol as the reference's id, name and value, so error SourceIds come back as the
    /// raw symbols.
    /// </summary>
    private static PanelSource Panel(params string[] symbols) =>
        new("stocks", YahooStockTickerProvider.ProviderId, [.. symbols.Select(s => new SourceRef(s, s, s))]);

    [Fact]
    public async Task QueryAsync_gives_price_and_change_per_symbol_and_reports_unknown_and_invalid_ones()
    {
        var result = await Provider(HttpStatusCode.OK).QueryAsync(Panel("msft", "NOPE", "??"), FilterDefinition.All, CancellationToken.None);

        // "??" is rejected before the request is built and "msft" is upper-cased, so only MSFT and
        // NOPE are sent.
        Assert.Equal("http://127.0.0.1/v7/finance/spark?symbols=MSFT,NOPE&range=1d&interval=1d", Assert.Single(_requests).AbsoluteUri);
        var item = Assert.Single(result.Items);
        Assert.Equal(("MSFT", "Microsoft Corporation", "NasdaqGS", "https://finance.yahoo.com/quote/MSFT"), (item.Title, item.Author, item.SourceName, item.Url));
        // The change is 412.5 − 410 = 2.5, a rise, so Trend is 1.
        Assert.Equal((412.5m, 2.5m, "USD", 1), (item.Quote!.Price, item.Quote.Change, item.Quote.Currency, item.Quote.Trend));
        // 2.5 / 410 × 100 = 0.60975…, which rounds to 0.6098 at four places.
        Assert.Equal(0.6098m, Math.Round(item.Quote.ChangePercent, 4));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1765800000), item.Timestamp);
        Assert.Equal([("??", "Not a valid ticker symbol."), ("NOPE", "Symbol not found.")], result.Errors.Select(e => (e.SourceId, e.Message)));
    }

    /// <summary>
    /// Each failure is expected as the same message for every symbol in the batch; a 200 reply
    /// whose body is not JSON counts as unexpected.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, "Yahoo Finance: too many requests (HTTP 429). Try a longer refresh interval.")]
    [InlineData(HttpStatusCode.InternalServerError, "Yahoo Finance: HTTP 500.")]
    [InlineData(HttpStatusCode.NotFound, "Symbol not found.")]
    [InlineData(HttpStatusCode.OK, "Unexpected response from Yahoo Finance.", "<html>")]
    public async Task QueryAsync_reports_a_failed_request_for_every_symbol(HttpStatusCode status, string message, string body = Spark)
    {
        var result = await Provider(status, body).QueryAsync(Panel("SAP.DE", "^GDAXI"), FilterDefinition.All, CancellationToken.None);

        Assert.Empty(result.Items);
        Assert.Equal([("SAP.DE", message), ("^GDAXI", message)], result.Errors.Select(e => (e.SourceId, e.Message)));
    }

    [Fact]
    public async Task GetDetailAsync_lists_the_quote_fields()
    {
        var provider = Provider(HttpStatusCode.OK);
        var item = (await provider.QueryAsync(Panel("MSFT"), FilterDefinition.All, CancellationToken.None)).Items[0];

        var detail = await provider.GetDetailAsync(item, CancellationToken.None);

        Assert.Equal(["Symbol", "Price", "Change", "PreviousClose", "Exchange", "Date"], detail.Fields.Select(f => f.Label));
        // Compares against the quote's own FormatNumber, so the assertion holds under any culture.
        Assert.Equal(item.Quote!.FormatNumber(410m), detail.Fields[3].Value);
        Assert.Equal("Microsoft Corporation", detail.TextBody);
    }

    [Fact]
    public void Parse_splits_upper_cases_dedups_and_rejects_bad_symbols()
    {
        // Commas, semicolons, newlines and runs of spaces all separate symbols; the second MSFT is
        // dropped once case is ignored.
        var symbols = StockSymbols.Parse(" msft, sap.de;^gdaxi\neurusd=x  MSFT brk-b ?? a b", out var rejected);

        Assert.Equal(["MSFT", "SAP.DE", "^GDAXI", "EURUSD=X", "BRK-B", "A", "B"], symbols);
        Assert.Equal(["??"], rejected);
        // IsValid does not trim, so a leading space makes a symbol invalid even though Parse
        // accepts the same token.
        Assert.False(StockSymbols.IsValid(" MSFT"));
    }

    [Fact]
    public async Task Simulated_client_walks_from_the_previous_close_once_time_moves()
    {
        // The fake clock moves only through Advance, so the first two queries see the same
        // instant.
        var time = new FakeTimeProvider(DateTimeOffset.Parse("2026-12-15T09:00:00Z"));
        var provider = new YahooStockTickerProvider(new SimulatedQuoteClient(time));
        var panel = Panel("MSFT", "EURUSD=X");

        var first = (await provider.QueryAsync(panel, FilterDefinition.All, CancellationToken.None)).Items;
        var same = (await provider.QueryAsync(panel, FilterDefinition.All, CancellationToken.None)).Items;
        time.Advance(TimeSpan.FromSeconds(20));
        var later = (await provider.QueryAsync(panel, FilterDefinition.All, CancellationToken.None)).Items;

        Assert.All(first, i => Assert.Equal(0m, i.Quote!.Change));
        // With no time passed, both queries must give equal quotes.
        Assert.Equal(first.Select(i => i.Quote), same.Select(i => i.Quote));
        // MSFT is priced to 2 decimals and the currency pair EURUSD=X to 4.
        Assert.Equal([2, 4], later.Select(i => i.Quote!.Decimals));
        // After 20 seconds each quote must have moved, but by no more than half a percent.
        Assert.All(later, i => Assert.InRange(Math.Abs(i.Quote!.ChangePercent), 0.0001m, 0.5m));
        Assert.Equal(time.GetUtcNow(), later[0].Timestamp);
    }

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(respond(request));
    }

    /// <summary>
    /// disposeHandler is false, so disposing a created client leaves the shared handler usable for
    /// the next one.
    /// </summary>
    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }
}
