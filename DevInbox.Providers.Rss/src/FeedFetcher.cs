/*
 * Performs HTTP GET requests for feeds and web pages with conditional headers, a per-request
 * timeout and a download size cap. FetchAsync and FetchPageAsync both go through SendAsync and
 * differ only in the Accept header, which also switches on the page User-Agent. The page path
 * accepts only a content result. SendAsync turns timeouts, connection failures and unsuccessful
 * statuses into FeedFetchException and maps 304 to NotModified. Otherwise it reads the body
 * through ReadLimitedAsync and returns the bytes with fresh ETag and Last-Modified validators, the
 * media type and the final URL.
 */
namespace DevInbox.Providers.Rss;

using System.Globalization;
using System.Net;
using System.Net.Http.Headers;

/// <summary>Führt den bedingten GET mit der gesamten ETag/Last-Modified-Logik von IFeedFetcher aus.</summary>
public sealed class FeedFetcher : IFeedFetcher
{
    /// <summary>
    /// Feed media types carry the implicit quality 1, plain XML 0.9 and anything else 0.5, so a
    /// server can prefer a feed type but still answer with some other type.
    /// </summary>
    private const string FeedAccept =
        "application/rss+xml, application/atom+xml, application/rdf+xml, application/xml;q=0.9, text/xml;q=0.9, */*;q=0.5";

    // Seiten werden wie von einem Browser angefordert: auf '*/*' antworten viele
    // News-Sites nicht mit ihrer Startseite, sondern mit einem Fehler.
    private const string PageAccept = "text/html, application/xhtml+xml;q=0.9, */*;q=0.5";

    /// <summary>
    /// Only page requests send this value; feed requests leave the User-Agent header untouched.
    /// </summary>
    private const string PageUserAgent =
        "Mozilla/5.0 (Windows NT 10.0; Win64; x64; compatible; DevInbox/1.0)";

    /// <summary>
    /// The factory supplies the named client on each call, the options give the timeout and the
    /// download cap, and the time provider only turns a Retry-After date into a delay.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly RssOptions _options;
    private readonly TimeProvider _time;

    public FeedFetcher(IHttpClientFactory httpClientFactory, RssOptions options, TimeProvider time)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _time = time;
    }

    /// <summary>
    /// Passing the stored validators is what lets the server answer 304, which comes back as
    /// NotModified.
    /// </summary>
    public Task<FetchResult> FetchAsync(Uri url, FeedValidators? validators, CancellationToken ct)
        => SendAsync(url, validators, FeedAccept, ct);

    public async Task<FetchResult.Content> FetchPageAsync(Uri url, CancellationToken ct)
    {
        // Eine Seite bringt keine Validierungswerte mit; ein feedfremder Status
        // kann hier nicht auftreten, weil ein Validator fehlt.
        var result = await SendAsync(url, validators: null, PageAccept, ct).ConfigureAwait(false);

        // Any result other than content becomes an exception, so page callers handle only content
        // or FeedFetchException.
        return result is FetchResult.Content content
            ? content
            : throw new FeedFetchException("The page returned no content.", null, null);
    }

    private async Task<FetchResult> SendAsync(
        Uri url,
        FeedValidators? validators,
        string accept,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(url);

        // Ein Timeout auf dem HttpClient selbst schlägt auf alle Abrufe zu; das
        // Zeitlimit muss pro Abruf gelten, daher ein eigener Link-Token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Caller cancellation still flows through the linked source; with a 30 s Timeout, the
        // headers and the body together must arrive within 30 s.
        timeout.CancelAfter(_options.Timeout);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);

        request.Headers.Accept.ParseAdd(accept);

        // The Accept string doubles as the page-mode switch: only PageAccept replaces the
        // User-Agent.
        if (accept == PageAccept)
        {
            // ParseAdd appends, so the collection is cleared first to leave a single product list.
            request.Headers.UserAgent.Clear();
            request.Headers.UserAgent.ParseAdd(PageUserAgent);
        }

        // An ETag that does not parse is skipped instead of failing the request; "\"abc\"" parses,
        // while unquoted abc does not.
        if (validators?.ETag is { Length: > 0 } etag
            && EntityTagHeaderValue.TryParse(etag, out var entityTag))
        {
            request.Headers.IfNoneMatch.Add(entityTag);
        }

        // A value without an offset is read as UTC; the "R" text written further down parses back
        // here.
        if (validators?.LastModified is { Length: > 0 } lastModified
            && DateTimeOffset.TryParse(
                lastModified,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var lastModifiedAt))
        {
            request.Headers.IfModifiedSince = lastModifiedAt;
        }

        var client = _httpClientFactory.CreateClient("DevInbox.Feeds");

        HttpResponseMessage response;

        try
        {
            // ResponseHeadersRead returns once headers arrive, so the status and Content-Length
            // are checked before any body bytes are read.
            response = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            // Das Zeitlimit greift, nicht der Aufrufer: aus einem durch das
            // Zeitlimit ausgelösten Abbruch wird ein Feed-Fehler.
            throw new FeedFetchException(
                $"Timeout after {_options.Timeout.TotalSeconds:0} s.", exception: exception);
        }
        catch (HttpRequestException exception)
        {
            // HttpRequestError names the failure category, for example NameResolutionError, in the
            // message.
            throw new FeedFetchException(
                $"Connection failed: {exception.HttpRequestError}.", exception: exception);
        }

        // The response is disposed on every exit from this block, including the throws below.
        using (response)
        {
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                return new FetchResult.NotModified();
            }

            if (!response.IsSuccessStatusCode)
            {
                // The status code and the Retry-After delay travel with the exception; a 503 with
                // "Retry-After: 120" carries 120 seconds.
                throw new FeedFetchException(
                    $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}",
                    response.StatusCode,
                    RetryAfter(response));
            }

            // Den Body nicht blind ganz lesen: ein feindseliger Feed könnte
            // sonst den Arbeitsspeicher füllen.
            if (response.Content.Headers.ContentLength is { } length
                && length > _options.MaxDownloadBytes)
            {
                // This rejects a declared oversize body without reading it; with a cap of
                // 10,485,760 bytes, the message reads "10 MB".
                throw new FeedFetchException(
                    $"Feed is larger than {_options.MaxDownloadBytes / 1024 / 1024} MB.");
            }

            byte[] content;

            try
            {
                content = await ReadLimitedAsync(
                        response.Content,
                        _options.MaxDownloadBytes,
                        timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
            {
                throw new FeedFetchException(
                    $"Timeout after {_options.Timeout.TotalSeconds:0} s.", exception: exception);
            }

            // ETag.ToString keeps the quotes and any W/ prefix, so the TryParse above accepts it
            // next time.
            var newValidators = new FeedValidators(
                response.Headers.ETag?.ToString(),
                response.Content.Headers.LastModified
                    ?.ToString("R", CultureInfo.InvariantCulture));

            // The URI comes from the response's request message, which reflects followed
            // redirects, and falls back to the requested url.
            return new FetchResult.Content(content, newValidators, response.Content.Headers.ContentType?.MediaType)
            {
                FinalUrl = response.RequestMessage?.RequestUri ?? url
            };
        }
    }

    /// <summary>
    /// A delta is returned as given; a date becomes the gap to the provider's current UTC time, so
    /// a date 90 s ahead yields 90 s.
    /// </summary>
    private TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;

        if (retryAfter is null)
        {
            return null;
        }

        if (retryAfter.Delta is { } delta)
        {
            return delta;
        }

        if (retryAfter.Date is { } date)
        {
            return date - _time.GetUtcNow();
        }

        return null;
    }

    /// <summary>
    /// Liest den Körper höchstens bis <paramref name="maxBytes"/> und bricht dann ab —
    /// auch bei fehlender oder gelogener Content-Length.
    /// </summary>
    internal static async Task<byte[]> ReadLimitedAsync(
        HttpContent content,
        long maxBytes,
        CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);

        using var buffer = new MemoryStream();

        var chunk = new byte[81920];
        int read;

        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            // The check runs before writing, so exactly maxBytes passes: with maxBytes 100 and 90
            // bytes buffered, a 10-byte read is kept and an 11-byte read throws.
            if (buffer.Length + read > maxBytes)
            {
                throw new FeedFetchException($"Feed is larger than {maxBytes / 1024 / 1024} MB.");
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
