namespace DevInbox.Providers.GitHub;

/// <summary>What the token belongs to: the login, and the classic token's scopes.</summary>
/// <param name="Scopes">The <c>X-OAuth-Scopes</c> header; null when absent (fine-grained tokens).</param>
public sealed record GitHubConnectionInfo(string Login, string? Scopes);

/// <summary>A result plus the warnings GitHub returned beside it (partial GraphQL errors, cut-off lists).</summary>
public sealed record GitHubResult<T>(T Value, IReadOnlyList<string> Warnings);

/// <summary>A GraphQL connection's <c>nodes</c>; never null.</summary>
public sealed class GitHubNodes<T>
{
    public List<T> Nodes { get; set; } = [];
}

/// <summary>A user, bot or app by its login.</summary>
public sealed class GitHubUser
{
    public string? Login { get; set; }
}

/// <summary>A label on a pull request.</summary>
public sealed class GitHubLabel
{
    public string? Name { get; set; }
}

/// <summary>A pull request's repository (GraphQL).</summary>
public sealed class GitHubRepository
{
    public string? NameWithOwner { get; set; }
}

/// <summary>A pull request as read from GraphQL (upper-case enum values).</summary>
public sealed class GitHubPullRequest
{
    public GitHubRepository? Repository { get; set; }
    public int Number { get; set; }
    public string? Title { get; set; }
    public string? Url { get; set; }
    public string? State { get; set; }
    public bool IsDraft { get; set; }
    public string? ReviewDecision { get; set; }
    public string? Mergeable { get; set; }
    public string? HeadRefName { get; set; }
    public string? BaseRefName { get; set; }
    public GitHubUser? Author { get; set; }
    public GitHubNodes<GitHubUser>? Assignees { get; set; }
    public GitHubNodes<GitHubLabel>? Labels { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public int? Additions { get; set; }
    public int? Deletions { get; set; }
    public int? ChangedFiles { get; set; }
    public string? BodyHtml { get; set; }
    public GitHubNodes<GitHubReview>? LatestOpinionatedReviews { get; set; }
    public GitHubNodes<GitHubReviewRequest>? ReviewRequests { get; set; }

    /// <summary>The newest commit (<c>checks: commits(last: 1)</c>) with its check rollup.</summary>
    public GitHubNodes<GitHubCommitNode>? Checks { get; set; }

    /// <summary>The newest commit's combined check state: SUCCESS, FAILURE, ERROR, PENDING, EXPECTED or null.</summary>
    public string? ChecksState => Checks?.Nodes.LastOrDefault()?.Commit?.StatusCheckRollup?.State;
}

/// <summary>One entry of a pull request's commit list.</summary>
public sealed class GitHubCommitNode
{
    public GitHubCommit? Commit { get; set; }
}

/// <summary>A commit and its check rollup.</summary>
public sealed class GitHubCommit
{
    public GitHubStatusCheckRollup? StatusCheckRollup { get; set; }
}

/// <summary>The combined state of a commit's checks, and the checks themselves.</summary>
public sealed class GitHubStatusCheckRollup
{
    public string? State { get; set; }
    public GitHubNodes<GitHubCheck>? Contexts { get; set; }
}

/// <summary>A check run (Name, DetailsUrl, Status, Conclusion) or a commit status (Context, TargetUrl, State).</summary>
public sealed class GitHubCheck
{
    public string? Name { get; set; }
    public string? Context { get; set; }
    public string? DetailsUrl { get; set; }
    public string? TargetUrl { get; set; }
    public string? Conclusion { get; set; }
    public string? State { get; set; }
    public string? Status { get; set; }
}

/// <summary>A reviewer's latest approving or change-requesting review.</summary>
public sealed class GitHubReview
{
    public GitHubUser? Author { get; set; }
    public string? State { get; set; }
}

/// <summary>A review still requested from a user, bot or team.</summary>
public sealed class GitHubReviewRequest
{
    public GitHubRequestedReviewer? RequestedReviewer { get; set; }
}

/// <summary>A user or bot (Login) or a team (Name).</summary>
public sealed class GitHubRequestedReviewer
{
    public string? Login { get; set; }
    public string? Name { get; set; }
}

/// <summary>A GitHub Actions workflow run as read from REST (lower-case values).</summary>
public sealed class GitHubWorkflowRun
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? DisplayTitle { get; set; }
    public string? HeadBranch { get; set; }
    public string? HeadSha { get; set; }
    public int RunNumber { get; set; }
    public int RunAttempt { get; set; }
    public string? Event { get; set; }
    public string? Status { get; set; }
    public string? Conclusion { get; set; }
    public long WorkflowId { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public string? HtmlUrl { get; set; }
    public GitHubHeadCommit? HeadCommit { get; set; }
    public GitHubUser? Actor { get; set; }
    public GitHubUser? TriggeringActor { get; set; }
    public GitHubRunRepository? Repository { get; set; }
}

/// <summary>The commit a run was made for.</summary>
public sealed class GitHubHeadCommit
{
    public string? Message { get; set; }
}

/// <summary>A run's repository (REST).</summary>
public sealed class GitHubRunRepository
{
    public string? FullName { get; set; }
}

/// <summary>A job of a workflow run, with its steps.</summary>
public sealed class GitHubJob
{
    public string? Name { get; set; }
    public string? HtmlUrl { get; set; }
    public string? Conclusion { get; set; }
    public List<GitHubStep> Steps { get; set; } = [];
}

/// <summary>One step of a job.</summary>
public sealed class GitHubStep
{
    public int Number { get; set; }
    public string? Name { get; set; }
    public string? Conclusion { get; set; }
}
