// Compile-only stand-ins for the shell's *Dialogs classes (DevInbox.Shell/src/Modules/<Name>Dialogs.cs), which open
// WPF windows and are not compiled here: the modules' Register methods name them. Tests hand the modules fakes instead;
// these are never called.
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

internal sealed class BookmarkDialogs : IBookmarkDialogs
{
    /// <summary>
    /// The panel members take isNew, so the same dialog serves both adding a panel and editing an
    /// existing one.
    /// </summary>
    public bool EditPanel(BookmarkPanelSettings panel, bool isNew) => throw new NotSupportedException();
}

internal sealed class CalendarDialogs : ICalendarDialogs
{
    public bool EditPanel(CalendarPanelSettings panel, bool isNew) => throw new NotSupportedException();
}

internal sealed class FeedDialogs : IFeedDialogs
{
    public bool EditPanel(FeedPanelSettings panel, bool isNew) => throw new NotSupportedException();
}

internal sealed class FolderDialogs : IFolderDialogs
{
    public bool EditPanel(FolderPanelSettings panel, bool isNew) => throw new NotSupportedException();
}

internal sealed class GitHubDialogs : IGitHubDialogs
{
    public bool EditConnection(GitHubSettings github) => throw new NotSupportedException();
    public bool EditPanel(GitHubPanelSettings panel, string connectionId, bool isNew) => throw new NotSupportedException();
}

internal sealed class GlitchTipDialogs : IGlitchTipDialogs
{
    public bool EditConnection(GlitchTipSettings glitchTip) => throw new NotSupportedException();
    public bool EditPanel(GlitchTipPanelSettings panel, string connectionId, bool isNew) => throw new NotSupportedException();
}

internal sealed class JiraDialogs : IJiraDialogs
{
    public bool EditConnection(JiraSettings jira) => throw new NotSupportedException();
    public bool EditPanel(JiraPanelSettings panel, string connectionId, bool isNew) => throw new NotSupportedException();
}

/// <summary>
/// Mail and Outlook have no panel member; their one dialog edits the account or mailbox settings
/// directly.
/// </summary>
internal sealed class MailDialogs : IMailDialogs
{
    public bool EditAccount(MailSettings mail) => throw new NotSupportedException();
}

internal sealed class OutlookDialogs : IOutlookDialogs
{
    public bool EditMailbox(OutlookSettings mailbox, bool isNew) => throw new NotSupportedException();
}

internal sealed class StockTickerDialogs : IStockTickerDialogs
{
    public bool EditPanel(StockTickerPanelSettings panel, bool isNew) => throw new NotSupportedException();
}

internal sealed class TodoistDialogs : ITodoistDialogs
{
    public bool EditConnection(TodoistSettings account) => throw new NotSupportedException();
    public bool EditPanel(TodoistPanelSettings panel, TodoistSettings account, bool isNew) => throw new NotSupportedException();
}
