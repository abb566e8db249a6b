namespace DevInbox.Providers.GitHub;

/// <summary>
/// Source addresses for GitHub panels. The text up to the first <c>:</c> is the mode the provider
/// parses: <c>search:</c> and <c>ready:</c> are GitHub search queries (<c>ready:</c> keeps only
/// merge-ready pull requests), <c>runs:</c> / <c>myruns:</c> name a repository and an optional
/// <c>@branch</c>. Pure string construction, no I/O.
/// </summary>
public static class GitHubSources
{
    private const string OpenPullRequests = "is:pr is:open archived:false ";

    /// <summary>Open pull requests that request my review.</summary>
    public static string ReviewRequested(string qualifiers)
        => "search:" + OpenPullRequests + "review-requested:@me " + qualifiers;

    /// <summary>Open pull requests assigned to me.</summary>
    public static string Assigned(string qualifiers)
        => "search:" + OpenPullRequests + "assignee:@me " + qualifiers;

    /// <summary>My open pull requests whose checks fail.</summary>
    public static string MineFailingChecks(string qualifiers)
        => "search:" + OpenPullRequests + "author:@me status:failure " + qualifiers;

    /// <summary>My approved, non-draft pull requests; the provider keeps the merge-ready ones.</summary>
    public static string MineReadyToMerge(string qualifiers)
        => "ready:is:pr is:open draft:false author:@me review:approved " + qualifiers;

    /// <summary>A free GitHub search query.</summary>
    public static string Custom(string query) => "search:" + query;

    /// <summary>Failed workflow runs of a repository (lower-cased), optionally on one branch and only mine.</summary>
    public static string Runs(string repository, string? branch, bool mine)
    {
        ArgumentNullException.ThrowIfNull(repository);
        return (mine ? "myruns:" : "runs:") + repository.Trim().ToLowerInvariant()
               + (string.IsNullOrWhiteSpace(branch) ? string.Empty : "@" + branch.Trim());
    }
}
