/*
 * Enumerates the kinds of GitHub panel and the ways a feed item can be displayed.
 */
namespace DevInbox.Shell.Settings;

public enum GitHubPanelType
{
    ReviewRequested,
    Assigned,
    MineReadyToMerge,
    MineFailingChecks,
    FailedRuns,
    CustomSearch,
    Combined
}

public enum FeedDisplay
{
    FeedText,
    Article,
    WebPage
}
