namespace DevInbox.Shell.Modules;

/// <summary>App-level defaults for new Jira sources.</summary>
public sealed class JiraDefaults
{
    /// <summary>
    /// JiraConnector reads these through IOptions&lt;JiraDefaults&gt; when it turns connection
    /// settings into provider options.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    public int DefaultRefreshMinutes { get; set; } = 5;

    public int DefaultMaxItems { get; set; } = 200;
}
