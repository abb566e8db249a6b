using System.Text.Json;
using System.Text.Json.Serialization;
using DevInbox.Core.Logging;

namespace DevInbox.Providers.GitHub;

/// <summary>
/// Search and run listing return GitHubResult wrappers. Single-item lookups and GetJobsAsync return
/// bare values.
/// </summary>
public interface IGitHubClient
{
    Task<GitHubConnectionInfo> GetViewerAsync(CancellationToken ct);
    Task<GitHubResult<IReadOnlyList<GitHubPullRequest>>> SearchPullRequestsAsync(string query, int max, CancellationToken ct);
    Task<GitHubPullRequest> GetPullRequestAsync(string repository, int number, CancellationToken ct);
    Task<GitHubResult<IReadOnlyList<GitHubWorkflowRun>>> ListCompletedRunsAsync(string repository, string? branch, string? actor, DateTimeOffset since, CancellationToken ct);
    Task<GitHubWorkflowRun> GetRunAsync(string repository, long runId, CancellationToken ct);
    Task<IReadOnlyList<GitHubJob>> GetJobsAsync(string repository, long runId, CancellationToken ct);
}

public interface IGitHubClientFactory
{
    /// <summary>
    /// The token is passed as a delegate, not a fixed string.
    /// </summary>
    IGitHubClient Create(GitHubOptions options, Func<string> token);
}
