/*
 * Plain settable classes that JiraClient fills from Jira's JSON responses with case-insensitive
 * property matching. Timestamps are kept as raw strings and parsed later by JiraDate.Parse.
 * Members with defaults (empty string, empty list, new JiraFields) stay non-null when the key is
 * absent from the response; an explicit JSON null still sets null.
 */
using System.Text.Json.Serialization;

namespace DevInbox.Providers.Jira;

public sealed class JiraUser {
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    public string? EmailAddress { get; set; }
}

public sealed class JiraServerInfo {
    public string? ServerTitle { get; set; }
    public string? Version { get; set; }
    public string? DeploymentType { get; set; }
}

public sealed class JiraFilter {
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Jql { get; set; }
}

/// <summary>
/// <paramref name="NextPageToken"/> is <see langword="null"/> when the end is reached.
/// </summary>
public sealed record JiraSearchPage(IReadOnlyList<JiraIssue> Issues, string? NextPageToken);

/// <summary>
/// Used by off-cloud searches and counts; SearchAsync compares Total with startAt plus the page
/// size to decide whether another page exists.
/// </summary>
public sealed class JiraSearchResult {
    public int StartAt { get; set; }
    public int MaxResults { get; set; }
    public int Total { get; set; }
    public List<JiraIssue> Issues { get; set; } = [];
}

public sealed class JiraIssue {
    public string Key { get; set; } = string.Empty;
    /// <summary>
    /// Defaulted so an issue without a fields object still has a non-null Fields.
    /// </summary>
    public JiraFields Fields { get; set; } = new();
    /// <summary>
    /// Filled only when GetIssueAsync adds expand=renderedFields; otherwise it stays null.
    /// </summary>
    public JiraRenderedFields? RenderedFields { get; set; }
}

public sealed class JiraFields {
    public string? Summary { get; set; }
    public JiraStatus? Status { get; set; }
    public JiraNamed? Priority { get; set; }
    public JiraNamed? IssueType { get; set; }
    public JiraUser? Assignee { get; set; }
    public JiraUser? Reporter { get; set; }
    public JiraProject? Project { get; set; }
    public List<string>? Labels { get; set; }
    /// <summary>
    /// Raw Jira timestamp strings; JiraDate.Parse turns them into DateTimeOffset values.
    /// </summary>
    public string? Updated { get; set; }
    public string? Created { get; set; }
    public string? Duedate { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Only requested by GetIssueAsync; search results leave this, Description and Timetracking
    /// null.
    /// </summary>
    public JiraCommentPage? Comment { get; set; }
    public JiraTimetracking? Timetracking { get; set; }
}

/// <summary>
/// Jira's own summary of the logged time, e.g. "3h 20m"; sent only when the request asks for the
/// timetracking field.
/// </summary>
public sealed class JiraTimetracking {
    public string? TimeSpent { get; set; }
}

public sealed class JiraRenderedFields {
    public string? Description { get; set; }
    public JiraCommentPage? Comment { get; set; }
}

public sealed class JiraCommentPage {
    public int Total { get; set; }
    public List<JiraComment> Comments { get; set; } = [];
}

public sealed class JiraComment {
    public JiraUser? Author { get; set; }
    public string? Body { get; set; }
    public string? Created { get; set; }
}

public sealed class JiraStatus {
    public string? Name { get; set; }
    public JiraStatusCategory? StatusCategory { get; set; }
}

public sealed class JiraStatusCategory {
    public string? Key { get; set; }
}

public sealed class JiraNamed {
    public string? Name { get; set; }
}

public sealed class JiraProject {
    public string? Key { get; set; }
    public string? Name { get; set; }
}

/// <summary>
/// Read only by JiraClient.ErrorMessage, which flattens both members into one message.
/// </summary>
internal sealed class JiraError {
    public List<string>? ErrorMessages { get; set; }
    public Dictionary<string, string>? Errors { get; set; }
}
