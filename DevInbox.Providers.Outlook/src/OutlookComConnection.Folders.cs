using System.Runtime.InteropServices;
using DevInbox.Core.Text;
using Microsoft.Extensions.Logging;

namespace DevInbox.Providers.Outlook;

public sealed partial class OutlookComConnection : IOutlookConnection, IDisposable
{
    private (dynamic Folder, FolderRef Ref) ResolveFolder(string? mailbox, string? path)
    {
        dynamic ns = Namespace;
        path = OutlookFolders.Normalize(path);
        // The cache key joins the trimmed mailbox and the normalized path, so spellings of a path
        // that normalize alike share one entry.
        var key = mailbox?.Trim() + "|" + path;

        // A cached EntryID resolves without walking the store; a stale one (folder deleted,
        // entry moved) falls through to the walk.
        if (_folderRefs.TryGetValue(key, out var cached))
        {
            try
            {
                return (ns.GetFolderFromID(cached.EntryId, cached.StoreId), cached);
            }
            catch (COMException)
            {
                // The stale entry is dropped so the walk below resolves the folder again and
                // stores a fresh reference.
                _folderRefs.Remove(key);
            }
        }

        Mailbox box = OpenMailbox(mailbox);
        var names = OutlookFolders.Split(path);

        dynamic folder;
        IEnumerable<string> walk;
        // An empty path or one starting with the inbox begins at the default Inbox. That segment
        // is skipped so it is not looked up as a subfolder of itself.
        if (names.Count == 0 || OutlookFolders.IsInbox(names[0]))
        {
            folder = box.DefaultFolder(OlFolderInbox);
            walk = names.Skip(1);
        }
        else
        {
            folder = box.Root ?? throw new OutlookException(UiText.Pick(
                "Bei einem Postfach, das über seine Adresse geöffnet wird, sind nur der Posteingang und seine Unterordner erreichbar.",
                "For a mailbox opened by its address, only the inbox and its subfolders can be reached."));
            walk = names;
        }

        foreach (var name in walk)
        {
            try
            {
                folder = folder.Folders.Item(name);
            }
            catch (COMException ex)
            {
                // The message names the whole requested path, not the segment that failed.
                throw new OutlookException(UiText.Pick($"Ordner „{path}“ nicht gefunden.",
                    $"Folder \"{path}\" not found."), ex);
            }
        }

        string entry = folder.EntryID;

        // Whether the folder is the store's Deleted Items folder; unknown where the store has none.
        bool? isDeletedItems = null;
        // Null where the store has no Deleted Items folder, so the flag stays null rather than
        // false.
        object? deletedItems = Try<object>(() => box.DefaultFolder(OlFolderDeletedItems));
        if (deletedItems is not null)
            isDeletedItems = (bool)ns.CompareEntryIDs((string)((dynamic)deletedItems).EntryID, entry);

        string storeId = (string)folder.StoreID;
        var resolved = new FolderRef(entry, storeId, (string)folder.Name, isDeletedItems);
        _folderRefs[key] = resolved;
        return (folder, resolved);
    }

    // The columns a listing needs.
    internal static IReadOnlyList<string> ColumnNames =>
    [
        "EntryID",
        "Subject",
        "ReceivedTime",
        "CreationTime",
        "UnRead",
        PrSenderName,
        PrSenderSmtp,
        PrSenderEmail,
        PrHasAttach,
        PrInternetMessageId,
        PrInReplyTo,
        PrInternetReferences,
        PrBody,
    ];

    private IReadOnlyList<OutlookHeader> ReadTable(dynamic folder, int max)
    {
        dynamic table = folder.GetTable();
        try
        {
            dynamic columns = table.Columns;
            // Cleared first so the table holds only the columns added here.
            columns.RemoveAll();
            var names = new List<string>();
            foreach (var column in new[] { "EntryID", "Subject", "ReceivedTime", "CreationTime", "UnRead" })
            {
                columns.Add(column);
                names.Add(column);
            }

            // Optional columns: one the store does not support is skipped.
            foreach (var column in new[]
                     {
                         PrSenderName, PrSenderSmtp,
                         PrSenderEmail, PrHasAttach,
                         PrInternetMessageId, PrInReplyTo,
                         PrInternetReferences, PrBody,
                     })
            {
                try
                {
                    columns.Add(column);
                    // Recorded only after a successful Add, so a name's index in `names` matches
                    // its position in each returned row.
                    names.Add(column);
                }
                catch (COMException)
                {
                    _logger.LogInformation("Outlook table column not available: {Column}",
                        column[^8..]);
                }
            }

            // Sorted descending on received time, newest first, before the page is read.
            table.Sort("[ReceivedTime]", true);
            if ((bool)table.EndOfTable)
                return [];

            // One COM round trip for the whole page.
            object raw = table.GetArray(max);
            // Anything other than a two-dimensional array counts as an empty page.
            if (raw is not object[,] rows)
                return [];
            return ParseRows(rows, names);
        }
        finally
        {
            // Released on every path, including exceptions from the column or sort calls.
            Release(table);
        }
    }

    /// <summary>
    /// The array an Outlook table's <c>GetArray</c> hands back — one row per result,
    /// one column per requested property. Kept free of COM so tests can feed it a literal array.
    /// </summary>
    internal static IReadOnlyList<OutlookHeader> ParseRows(object[,] rows, IReadOnlyList<string> columns)
    {
        // Columns are looked up by name, never by position: a failed `Columns.Add` is skipped,
        // so the row length is not guaranteed to match what was asked for.
        var index = columns
            .Select((n, i) => (n, i))
            .ToDictionary(x => x.n, x => x.i, StringComparer.Ordinal);

        // A column the table lacks reads as missing.
        object? Cell(int row, string name) =>
            index.TryGetValue(name, out var column) ? ClassifyMapiCell(rows[row, column]) : null;

        var result = new List<OutlookHeader>(rows.GetLength(0));
        for (int row = 0; row < rows.GetLength(0); row++)
        {
            // Rows with no usable EntryID cannot be opened later and are dropped.
            if (Cell(row, "EntryID") is not string entryId || entryId.Length == 0)
                continue;

            // Without an SMTP address, the sender's e-mail address is used if it looks like one.
            var address = Cell(row, PrSenderSmtp) as string;
            if (string.IsNullOrWhiteSpace(address)
                && Cell(row, PrSenderEmail) is string fallback && fallback.Contains('@', StringComparison.Ordinal))
                address = fallback;

            result.Add(new OutlookHeader(
                entryId,
                NormalizeId(Cell(row, PrInternetMessageId) as string),
                NormalizeId(Cell(row, PrInReplyTo) as string),
                References(Cell(row, PrInternetReferences) as string),
                Cell(row, "Subject") as string ?? string.Empty,
                Cell(row, PrSenderName) as string,
                string.IsNullOrWhiteSpace(address) ? null : address.Trim(),
                LocalDate(Cell(row, "ReceivedTime")) ?? LocalDate(Cell(row, "CreationTime")) ?? DateTimeOffset.MinValue,
                Cell(row, "UnRead") is bool and true,
                Cell(row, PrHasAttach) is bool and true,
                Cell(row, PrBody) as string));
        }

        return result;
    }

    /// <summary>
    /// A table cell Outlook could not fill comes back as null, DBNull, an ErrorWrapper or a bare
    /// MAPI error code (e.g. 0x8004010F for a property the item lacks): all of these read as
    /// missing. Any other value is returned unchanged.
    /// </summary>
    internal static object? ClassifyMapiCell(object? value) => value switch
    {
        null or DBNull or ErrorWrapper => null,
        int code when (uint)code >> 16 == 0x8004 => null,
        _ => value,
    };
}
