using DevInbox.Providers.Jira;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

/// <summary>
/// The Jira module's one leg to the account. The secret arrives as a parameter to the test call; panels refer to the
/// account by its connection id.
/// </summary>
public interface IJiraConnector
{
    Task<JiraConnectionInfo> TestAsync(JiraSettings settings, string secret, CancellationToken ct);

    Task<IReadOnlyList<JiraFilter>> GetFavouriteFiltersAsync(string connectionId, CancellationToken ct);

    Task<int> CountAsync(string connectionId, string jql, CancellationToken ct);

    /// <summary>
    /// The credential key depends on the base URL only, not username or auth.
    /// </summary>
    string CredentialKey(string baseUrl);
}
