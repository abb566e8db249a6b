/*
 * Lists the mail folders of one Outlook mailbox for selection, after connecting and, if asked,
 * starting Outlook. The inbox comes first under the fixed path INBOX with its own name as display
 * text. The root's tree is then walked depth first, with each path built from folder names joined
 * by backslashes. The walk stops at MaxFolderDepth levels or MaxFolders entries. It skips non-mail
 * folders and folders whose COM calls throw, and it drops the inbox when it appears at the root's
 * top level so it is listed once.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace DevInbox.Providers.Outlook;

public sealed partial class OutlookComConnection : IOutlookConnection, IDisposable
{
    /// <summary>
    /// A null Store stands for a shared mailbox: its default folders come from the session through
    /// Recipient, otherwise from the store itself.
    /// </summary>
    private sealed record Mailbox(
        object Session, object? Store, object? Root, object? Recipient)
    {
        public dynamic DefaultFolder(int kind) =>
            Store is null
                ? ((dynamic)Session).GetSharedDefaultFolder(Recipient!, kind)
                : ((dynamic)Store).GetDefaultFolder(kind);
    }

    private IReadOnlyList<OutlookFolderInfo> ListFolders(
        bool startOutlook, string? mailbox)
    {
        Connect(startOutlook);
        dynamic session = Namespace;
        var box = OpenMailbox(mailbox);
        var inbox = Try(() => box.DefaultFolder(OlFolderInbox));
        var inboxId = inbox is not null
            ? Try(() => (string)inbox.EntryID)
            : null;
        var result = new List<OutlookFolderInfo>();

        void Walk(dynamic parent, string path, string display, int depth)
        {
            if (depth > MaxFolderDepth || result.Count >= MaxFolders)
                return;
            var folders = Try(() => parent.Folders);
            var count = folders is null
                ? 0
                : Try(() => (int?)folders.Count) ?? 0;
            // COM collections count from 1, so the loop runs from 1 to Count and also stops once
            // MaxFolders entries are listed.
            for (var i = 1; i <= count && result.Count < MaxFolders; i++)
            {
                string name;
                dynamic childFolder;
                try
                {
                    childFolder = folders!.Item(i);
                    // Mail-only: contact/calendar/note/task folders are
                    // not mailboxes.
                    var type = Try(() => (int?)childFolder.DefaultItemType);
                    if (type != OlMailItem)
                        continue;
                    name = childFolder.Name;
                    // Only top-level children of the root are compared, and CompareEntryIDs is
                    // used because two ids for one folder can differ as strings.
                    if (inboxId is not null && path.Length == 0 &&
                        (bool)session.CompareEntryIDs(
                            (string)childFolder.EntryID, inboxId))
                        continue;
                }
                catch (COMException ex)
                {
                    _logger.LogInformation(
                        "Outlook folder skipped (0x{HResult:X8})", ex.HResult);
                    continue;
                }
                var childPath = path.Length == 0 ? name : path + "\\" + name;
                var childDisplay = display.Length == 0
                    ? name : display + "\\" + name;
                result.Add(new OutlookFolderInfo(childPath, childDisplay));
                Walk(childFolder, childPath, childDisplay, depth + 1);
            }
        }

        if (inbox is not null)
        {
            string name = inbox.Name;
            result.Add(new OutlookFolderInfo("INBOX", name));
            Walk(inbox, "INBOX", name, 1);
        }
        if (box.Root is not null)
            Walk(box.Root, string.Empty, string.Empty, 1);
        return result;
    }
}
