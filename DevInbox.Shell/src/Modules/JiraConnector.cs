using System;
using System.Threading;
using System.Threading.Tasks;
using DevInbox.Providers.Jira;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using Microsoft.Extensions.Options;

namespace DevInbox.Shell.Modules;

/// <summary>
/// Tests unsaved settings on a standalone tester provider, and queries saved connections only by id
/// through the account providers.
/// </summary>
internal sealed class JiraConnector : IJiraConnector
{
    /// <summary>
    /// Used only by TestAsync. Filters and counts never go through this instance.
    /// </summary>
    private readonly JiraProvider _tester;
    private readonly IAccountProviders _accounts;
    private readonly IOptions<JiraDefaults> _options;

    public JiraConnector(JiraProvider tester, IAccountProviders accounts, IOptions<JiraDefaults> options)
    {
        _tester = tester;
        _accounts = accounts;
        _options = options;
    }

    /// <summary>Tests the connection settings with the given secret over the tester provider.</summary>
    public Task<JiraConnectionInfo> TestAsync(JiraSettings settings, string secret, CancellationToken ct)
    {
        JiraOptions? options = JiraModule.ToJiraOptions(settings, _options.Value);
        // A URL that cannot become options is reported as ArgumentException, before any network
        // call.
        if (options is null)
        {
            throw new ArgumentException("Invalid Jira URL.");
        }

        // The secret comes from the caller, so settings can be tested before anything is stored.
        return _tester.TestConnectionAsync(options, secret, ct);
    }

    /// <summary>
    /// The connection must already be registered under "jira" in the account providers; otherwise
    /// this throws InvalidOperationException.
    /// </summary>
    public Task<System.Collections.Generic.IReadOnlyList<JiraFilter>> GetFavouriteFiltersAsync(
        string connectionId, CancellationToken ct)
        => Connection(connectionId).GetFavouriteFiltersAsync(ct);

    public Task<int> CountAsync(string connectionId, string? jql, CancellationToken ct)
        => Connection(connectionId).CountAsync(jql, ct);

    /// <summary>
    /// The named connection's provider from the account providers; throws when it is not configured.
    /// </summary>
    private JiraProvider Connection(string connectionId)
        => _accounts.Find("jira", connectionId) as JiraProvider
           ?? throw new InvalidOperationException("The Jira connection is not configured.");

    /// <summary>The credential key for a host URL, for prune and completeness checks.</summary>
    public string CredentialKey(string baseUrl)
        => JiraOptions.TryNormalizeBaseUrl(baseUrl, out Uri? uri)
            ? JiraOptions.CredentialKeyFor(uri)
            : "jira:invalid";
}
