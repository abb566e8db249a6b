/*
 * Downloads an iCalendar body and returns either NotModified, when the server answers 304 to the
 * stored ETag or Last-Modified, or Content with the decoded text and the validators for the next
 * call. One linked token bounds the whole exchange, from the headers through the body read, so the
 * catch can tell a caller's cancel apart from a timeout. Every failure leaves as
 * CalendarFetchException: a bad status, an oversize body, a timeout or a connection error.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace DevInbox.Providers.Calendar;

/// <summary>
/// Downloads an iCalendar link with the named client "DevInbox.Calendar": a conditional GET with
/// the previous validators, a per-request time limit and a byte cap. Messages never name the URL.
/// </summary>
public sealed class CalendarFetcher(IHttpClientFactory httpClientFactory, CalendarOptions options) : ICalendarFetcher
{
    public async Task<CalendarFetchResult> FetchAsync(Uri url, string? etag, string? lastModified, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(url);

        // The limit holds per request, not per client, hence a linked token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The countdown starts here and the same token goes into ReadLimitedAsync, so a slow body
        // counts against the limit too.
        timeout.CancelAfter(options.Timeout);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd("text/calendar, */*;q=0.5");

        // Validators that do not parse are dropped and the request goes out unconditional.
        if (etag is { Length: > 0 } && EntityTagHeaderValue.TryParse(etag, out var entityTag))
        {
            request.Headers.IfNoneMatch.Add(entityTag);
        }

        if (lastModified is { Length: > 0 }
            && DateTimeOffset.TryParse(lastModified, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var since))
        {
            // AssumeUniversal reads a validator without an offset as UTC. The "R" value stored at
            // the end of this method carries GMT, so it comes back as the same instant.
            request.Headers.IfModifiedSince = since;
        }

        var client = httpClientFactory.CreateClient("DevInbox.Calendar");

        try
        {
            // ResponseHeadersRead returns once the headers are in, so the status and
            // Content-Length checks run before any of the body is read.
            using var response = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                return new CalendarFetchResult.NotModified();
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new CalendarFetchException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
            }

            if (response.Content.Headers.ContentLength is { } length && length > options.MaxDownloadBytes)
            {
                throw new CalendarFetchException($"Calendar is larger than {options.MaxDownloadBytes / 1024 / 1024} MB.");
            }

            var data = await ReadLimitedAsync(response.Content, options.MaxDownloadBytes, timeout.Token).ConfigureAwait(false);

            return new CalendarFetchResult.Content(
                EncodingOf(response.Content.Headers.ContentType).GetString(data),
                response.Headers.ETag?.ToString(),
                response.Content.Headers.LastModified?.ToString("R", CultureInfo.InvariantCulture));
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            // The filter lets a cancel of the caller's own token pass through unchanged. Any other
            // cancel here is reported as a timeout.
            throw new CalendarFetchException($"Timeout after {options.Timeout.TotalSeconds:0} s.", exception);
        }
        catch (HttpRequestException exception)
        {
            throw new CalendarFetchException($"Connection failed: {exception.HttpRequestError}.", exception);
        }
    }

    /// <summary>The declared charset, else UTF-8 (the iCalendar default).</summary>
    private static Encoding EncodingOf(MediaTypeHeaderValue? contentType)
    {
        try
        {
            // Trim handles a quoted parameter such as charset="utf-8". A name GetEncoding does not
            // know throws ArgumentException, which falls back to UTF-8 below.
            return contentType?.CharSet is { Length: > 0 } charset
                ? Encoding.GetEncoding(charset.Trim('"'))
                : Encoding.UTF8;
        }
        catch (ArgumentException)
        {
            return Encoding.UTF8;
        }
    }

    /// <summary>Reads at most <paramref name="maxBytes"/>, whatever Content-Length claimed.</summary>
    private static async Task<byte[]> ReadLimitedAsync(HttpContent content, long maxBytes, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            // The check comes before the write, so the buffer never passes maxBytes. Example: with
            // maxBytes 100, a buffer of 90 and a read of 20 throws, while a body of exactly 100
            // bytes is accepted.
            if (buffer.Length + read > maxBytes)
            {
                throw new CalendarFetchException($"Calendar is larger than {maxBytes / 1024 / 1024} MB.");
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
