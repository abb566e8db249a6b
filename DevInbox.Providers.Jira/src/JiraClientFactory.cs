/*
 * Builds Jira clients by passing the shared HTTP client factory, the connection options and the
 * secret callback into each new JiraClient.
 */
using System;
using System.Net.Http.Json;

namespace DevInbox.Providers.Jira;

/// <summary>Default <see cref="IJiraClientFactory"/> backed by an <see cref="System.Net.Http.IHttpClientFactory"/>.</summary>
public sealed class JiraClientFactory : IJiraClientFactory
{
    private readonly System.Net.Http.IHttpClientFactory httpClientFactory;

    public JiraClientFactory(System.Net.Http.IHttpClientFactory httpClientFactory)
    {
        this.httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// The secret delegate is handed on without being invoked here.
    /// </summary>
    public IJiraClient Create(JiraOptions options, Func<string?> secret)
    {
        return new JiraClient(httpClientFactory, options, secret);
    }
}
