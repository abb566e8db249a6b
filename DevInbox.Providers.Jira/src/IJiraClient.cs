/*
 * Declares the cancellable Jira operations the provider relies on: identity and server lookups,
 * favourite filters, JQL search and counting, single-issue fetch and worklog creation.
 */
namespace DevInbox.Providers.Jira;

/// <summary>Thin HTTP client over Jira's REST API.</summary>
public interface IJiraClient
{
    Task<JiraUser> GetMyselfAsync(CancellationToken ct);

    Task<JiraServerInfo> GetServerInfoAsync(CancellationToken ct);

    Task<IReadOnlyList<JiraFilter>> GetFavouriteFiltersAsync(CancellationToken ct);

    /// <summary>
    /// Paging is token-based, and maxResults caps the size of each page.
    /// </summary>
    Task<JiraSearchPage> SearchAsync(string jql, string? pageToken, int maxResults, CancellationToken ct);

    Task<int> CountAsync(string jql, CancellationToken ct);

    Task<JiraIssue?> GetIssueAsync(string key, bool withRenderedContent, CancellationToken ct);

    Task AddWorklogAsync(string key, DateTimeOffset started, int seconds, string? comment, CancellationToken ct);
}

/// <summary>The Jira instance auth modes.</summary>
public enum JiraAuthMode
{
    Token,
    Basic,
    ApiToken,
    Anonymous,
}
