using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace DevInbox.Tests.Rss;

/// <summary>
/// A fake server for the feed tests: answers from routes keyed by absolute URL (unknown URLs get
/// 404) and records each request's URL with its If-None-Match and User-Agent.
/// </summary>
internal sealed class RssHttp : HttpMessageHandler, IHttpClientFactory
{
    public Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>> Routes { get; } = [];

    public ConcurrentQueue<(string Url, string IfNoneMatch, string UserAgent)> Requests { get; } = [];

    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    public int Count(string url) => Requests.Count(r => r.Url == url);

    public static HttpResponseMessage Text(string body, string mediaType = "application/rss+xml", HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Enqueue((request.RequestUri!.ToString(), request.Headers.IfNoneMatch.ToString(), request.Headers.UserAgent.ToString()));
        var response = Routes.TryGetValue(request.RequestUri.ToString(), out var route)
            ? route(request)
            : new HttpResponseMessage(HttpStatusCode.NotFound);
        response.RequestMessage = request;
        return Task.FromResult(response);
    }
}
