using DevInbox.Core.Models;
using DevInbox.Core.Text;

namespace DevInbox.Providers.Demo;

/// <summary>Demo IDs and panels; shared by connectors and desk seeding.</summary>
public static class DemoCatalog
{
    public const string MailPanelId = "demo-mail";
    public const string FeedPanel1Id = "demo-feed-1";
    public const string FeedPanel2Id = "demo-feed-2";
    public const string TodoistPanelId = "demo-todoist";
    public const string CalendarPanelId = "demo-calendar";

    /// <summary>Session history recorded before this moment.</summary>
    public static IReadOnlyList<(string Ticket, int MinutesAgo, int DurationMinutes)> JiraSessions { get; } =
    [
        ("DEV-198", MinutesAgo: 26 * 60, DurationMinutes: 95),
        ("OPS-402", MinutesAgo: 24 * 60, DurationMinutes: 50),
        ("DEV-231", MinutesAgo: 22 * 60 + 30, DurationMinutes: 40),
        ("DEV-198", MinutesAgo: 240, DurationMinutes: 75),
        ("OPS-412", MinutesAgo: 130, DurationMinutes: 35),
        ("OPS-412", MinutesAgo: 42, DurationMinutes: 0),
    ];
    public const string JiraConnectionId = "demo-jira-conn";
    public const string JiraPanelId = "demo-jira";

    /// <summary>
    /// Mail has one INBOX source whose label comes from UiText.Pick with German and English text,
    /// and keeps up to 2000 items, ten times the other panels.
    /// </summary>
    public static PanelSource MailPanel { get; } = new(
        MailPanelId,
        MailPanelId,
        [new SourceRef("INBOX", UiText.Pick("Posteingang", "Inbox"), "INBOX")],
        MaxItems: 2000);

    public static PanelSource FeedPanel1 { get; } = new(
        FeedPanel1Id,
        "demo-feed",
        [new SourceRef("dotnet", ".NET Blog", "https://demo.invalid/dotnet")],
        MaxItems: 200);

    public static PanelSource FeedPanel2 { get; } = new(
        FeedPanel2Id,
        "demo-feed",
        [new SourceRef("advisories", "Advisories", "https://demo.invalid/advisories"),
         new SourceRef("cve", "CVE Watch", "https://demo.invalid/cve")],
        MaxItems: 200);

    public static IReadOnlyList<string> TodoistProjectIds { get; } = ["proj1", "proj2"];

    public static PanelSource TodoistPanel { get; } = new(
        TodoistPanelId,
        TodoistPanelId,
        [.. TodoistProjectIds.Select(id => new SourceRef($"proj:{id}", id, id))],
        MaxItems: 200);

    /// <summary>
    /// Kept below FeedPanel1 and FeedPanel2 because static initializers run in textual order; moved
    /// above them, it would hold nulls.
    /// </summary>
    public static IReadOnlyList<(PanelSource Panel, string Label)> FeedPanels { get; } =
    [
        (FeedPanel1, ".NET"),
        (FeedPanel2, "Security"),
    ];
}
