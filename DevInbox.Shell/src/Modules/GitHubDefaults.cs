/*
 * Settable GitHub defaults: 30-second timeout, 5-minute refresh, 100 items and a 14-day run
 * lookback.
 */
namespace DevInbox.Shell.Modules;

public sealed class GitHubDefaults
{
    public int TimeoutSeconds { get; set; } = 30;
    public int DefaultRefreshMinutes { get; set; } = 5;
    public int DefaultMaxItems { get; set; } = 100;
    public int RunLookbackDays { get; set; } = 14;
}
