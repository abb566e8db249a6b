using System.Text.Json.Serialization;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;

namespace DevInbox.Core.Models;

/// <summary>The provider's UI contract — no provider-specific detail leaks into the host.</summary>
public enum ProviderKind
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so an unset ProviderKind reads as
    /// Message. If these values are stored, inserting or reordering members changes what stored
    /// numbers mean.
    /// </summary>
    Message,
    Feed,
    Ticket,
    Calendar,
    Bookmark,
    File,
    Quote,
}

/// <summary>Severity class of a badge, mapped to color tokens.</summary>
public enum BadgeKind
{
    /// <summary>
    /// Neutral is the default value, so a badge whose kind was never set maps to the neutral color.
    /// </summary>
    Neutral,
    Info,
    Warning,
    Error,
    Success,
}

/// <summary>Outcome of a provider self-test.</summary>
public enum HealthStatus
{
    /// <summary>
    /// Unknown is the default value, so a source whose health was never checked reports Unknown
    /// rather than Ok.
    /// </summary>
    Unknown,
    Ok,
    Degraded,
    Error,
}

/// <summary>
/// Well-known out-of-band field keys. Message-like providers pin their detail-row
/// and card-field keys to these spellings (FieldKeys.*, not display strings) so
/// that ItemDetail.Fields keys and WorkItem.Fields keys are guaranteed identical
/// for the same logical field.
/// </summary>
public static class FieldKeys
{
    /// <summary>Message sender. DetailRow and card Row/ExpandedLines both use this key.</summary>
    public const string From = "From";

    /// <summary>Message recipients (To header).</summary>
    public const string To = "To";

    /// <summary>Message carbon-copy recipients (Cc header).</summary>
    public const string Cc = "Cc";

    /// <summary>Message date.</summary>
    public const string Date = "Date";

    /// <summary>Item location within a source hierarchy (e.g. Outlook folder).</summary>
    public const string Folder = "Folder";

    /// <summary>Feed subscription label (e.g. RSS feed name).</summary>
    public const string Feed = "Feed";

    /// <summary>Feed entry author — a person from a feed entry's dc:creator/author element.</summary>
    public const string Author = "Author";

    /// <summary>Feed entry first-published timestamp.</summary>
    public const string Published = "Published";

    /// <summary>Feed entry last-updated timestamp.</summary>
    public const string Updated = "Updated";

    /// <summary>Ticket key, e.g. PROJ-123.</summary>
    public const string Key = "Key";

    /// <summary>Ticket workflow status.</summary>
    public const string Status = "Status";

    /// <summary>Ticket issue type.</summary>
    public const string Type = "Type";

    /// <summary>Ticket priority.</summary>
    public const string Priority = "Priority";

    /// <summary>Ticket assignee.</summary>
    public const string Assignee = "Assignee";

    /// <summary>Ticket reporter.</summary>
    public const string Reporter = "Reporter";

    /// <summary>Ticket creation date.</summary>
    public const string Created = "Created";

    /// <summary>Ticket project key.</summary>
    public const string Project = "Project";

    /// <summary>Ticket labels.</summary>
    public const string Labels = "Labels";

    /// <summary>Bookmark/site website URL.</summary>
    public const string Website = "Website";

    /// <summary>Calendar event start.</summary>
    public const string Start = "Start";

    /// <summary>Calendar event end.</summary>
    public const string End = "End";

    /// <summary>Calendar event location.</summary>
    public const string Location = "Location";

    /// <summary>Calendar event organizer.</summary>
    public const string Organizer = "Organizer";

    /// <summary>Calendar name the event belongs to.</summary>
    public const string Calendar = "Calendar";

    /// <summary>Calendar event attendees.</summary>
    public const string Attendees = "Attendees";

    /// <summary>CI/CD repository name.</summary>
    public const string Repository = "Repository";

    /// <summary>CI/CD branch name.</summary>
    public const string Branch = "Branch";

    /// <summary>CI/CD pull request reference.</summary>
    public const string PullRequest = "PullRequest";

    /// <summary>CI/CD workflow (pipeline) name.</summary>
    public const string Workflow = "Workflow";

    /// <summary>Error-tracking issue: log/exception level.</summary>
    public const string Level = "Level";

    /// <summary>Error-tracking issue: total event count.</summary>
    public const string Events = "Events";

    /// <summary>Error-tracking issue: affected user count.</summary>
    public const string Users = "Users";

    /// <summary>Error-tracking issue: the function or handler where the error was raised.</summary>
    public const string Culprit = "Culprit";

    /// <summary>Error-tracking issue: first occurrence timestamp.</summary>
    public const string FirstSeen = "FirstSeen";

    /// <summary>Error-tracking issue: last occurrence timestamp.</summary>
    public const string LastSeen = "LastSeen";

    /// <summary>Error-tracking issue: deploy environment.</summary>
    public const string Environment = "Environment";

    /// <summary>Error-tracking issue: release/version build.</summary>
    public const string Release = "Release";

    /// <summary>Files: last-modified timestamp.</summary>
    public const string Modified = "Modified";

    /// <summary>Files: file size in bytes.</summary>
    public const string Size = "Size";

    /// <summary>Files: file path on disk.</summary>
    public const string Path = "Path";

    /// <summary>Finance quote: ticker symbol (e.g. AAPL).</summary>
    public const string Symbol = "Symbol";

    /// <summary>Finance quote: last traded price.</summary>
    public const string Price = "Price";

    /// <summary>Finance quote: signed price change.</summary>
    public const string Change = "Change";

    /// <summary>Finance quote: previous session's close price.</summary>
    public const string PreviousClose = "PreviousClose";

    /// <summary>Finance quote: exchange name.</summary>
    public const string Exchange = "Exchange";
}
