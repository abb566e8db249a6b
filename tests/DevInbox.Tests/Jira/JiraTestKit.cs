/*
 * Runs the real Jira provider against an in-process HTTP handler instead of a network.
 * JiraFakeServer is both the message handler and the IHttpClientFactory, so every client the
 * provider's client factory creates sends into SendAsync. SendAsync logs the request and answers
 * from the route table. JiraTestKit wires the provider with an in-memory read store and a
 * dictionary credential store, stores the token and configures the provider, so a test only
 * registers routes and calls the provider.
 */
using System.Net;
using System.Text;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Persistence;
using DevInbox.Providers.Jira;
using Microsoft.Extensions.Logging.Abstractions;

namespace DevInbox.Tests.Jira;

/// <summary>One request the fake Jira server saw.</summary>
internal sealed record JiraRequest(string Route, string? Authorization, string Body);

/// <summary>
/// Fake Jira server behind <see cref="IHttpClientFactory"/>: answers "METHOD path?query" routes and
/// records every request; unknown routes get 404.
/// </summary>
internal sealed class JiraFakeServer : HttpMessageHandler, IHttpClientFactory
{
    /// <summary>
    /// Keyed by the exact text "METHOD pathAndQuery", e.g. "GET /jira/x?a=1"; a query whose order
    /// or encoding differs from what the client sends falls through to 404.
    /// </summary>
    private readonly Dictionary<string, Func<string, HttpResponseMessage>> _routes = [];

    public List<JiraRequest> Requests { get; } = [];

    public JiraFakeServer On(string route, Func<string, HttpResponseMessage> reply)
    {
        // Indexer assignment, so registering the same route again replaces the earlier reply
        // instead of throwing; returning this lets registrations chain.
        _routes[route] = reply;
        return this;
    }

    public JiraFakeServer On(string route, string json) => On(route, _ => Json(json));

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// disposeHandler: false keeps this server alive when a caller disposes its client, so the
    /// routes and the Requests log outlive every client.
    /// </summary>
    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before routing so that both the log and the reply callback receive it;
        // a request without content logs an empty string.
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        var route = request.Method + " " + request.RequestUri!.PathAndQuery;
        // Logged before the lookup, so requests that end in 404 also appear in Requests.
        Requests.Add(new JiraRequest(route, request.Headers.Authorization?.ToString(), body));
        return _routes.TryGetValue(route, out var reply) ? reply(body) : new HttpResponseMessage(HttpStatusCode.NotFound);
    }
}

/// <summary>Credential store over a dictionary.</summary>
internal sealed class JiraCredentials : ICredentialStore
{
    private readonly Dictionary<string, string> _secrets = [];

    public string? GetPassword(string key) => _secrets.GetValueOrDefault(key);

    public void SetPassword(string key, string userName, string password) => _secrets[key] = password;

    public void Delete(string key) => _secrets.Remove(key);
}

/// <summary>The real provider and client wired as the shell joins them, over <see cref="JiraFakeServer"/>.</summary>
internal sealed class JiraTestKit
{
    public JiraFakeServer Server { get; } = new();

    public JiraCredentials Credentials { get; } = new();

    public JiraProvider Provider { get; }

    public JiraOptions Options { get; private set; } = new();

    public JiraTestKit(string baseUrl = "https://jira.example.test/jira/", JiraAuthMode auth = JiraAuthMode.Token)
    {
        Provider = new JiraProvider(new JiraClientFactory(Server), Credentials,
            new JiraReadStore(new InMemoryStateStore()), NullLogger<JiraProvider>.Instance);
        Options = new JiraOptions { BaseUrl = new Uri(baseUrl), AuthMode = auth, Username = "ann@x.test" };
        // The password goes under the key derived from the base URL before Configure runs;
        // JiraCredentials keeps only the password and drops the user-name argument.
        Credentials.SetPassword(JiraOptions.CredentialKeyFor(Options.BaseUrl), "token", "s3cret");
        Provider.Configure(Options);
    }

    /// <summary>A search or issue JSON object with the fields the provider maps.</summary>
    public static string Issue(string key, string updated, string category = "new", string fields = "")
        => $$$"""{"key":"{{{key}}}","fields":{"summary":"Sum {{{key}}}","status":{"name":"S-{{{category}}}","statusCategory":{"key":"{{{category}}}"}},"updated":"{{{updated}}}"{{{fields}}}}}""";
}
