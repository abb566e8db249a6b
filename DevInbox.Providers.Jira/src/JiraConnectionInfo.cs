namespace DevInbox.Providers.Jira;

/// <summary>Server and user details of a Jira connection.</summary>
public sealed record JiraConnectionInfo(string ServerTitle, string? Version, string? UserDisplayName);
