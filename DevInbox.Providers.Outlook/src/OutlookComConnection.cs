/*
 * Exposes Outlook mailboxes, folders and messages through late-bound COM calls on a `dynamic`
 * Outlook session. Each public method passes its work to `RunAsync` as a lambda, together with the
 * cancellation token and a label naming the operation. Inside the lambda the work either calls
 * `Connect` first or goes through `ListFolders` or `WithItem`. The session is then read through
 * `Namespace`, so calls made before a connection fail with an `OutlookException`. Shared state
 * lives in private fields: the action queue, the thread field, the start lock, the session and the
 * folder lookup table.
 */
using System.Collections.Concurrent;

using System.Runtime.InteropServices;

using Microsoft.CSharp.RuntimeBinder;

using Microsoft.Extensions.Logging;



namespace DevInbox.Providers.Outlook;



/// <summary>

/// Single thread owns the Outlook COM object.

/// </summary>

public sealed partial class OutlookComConnection : IOutlookConnection, IDisposable

{

    // ---- tags -------------------------------------------------------



    private const int OlFolderDeletedItems = 3;



    /// <summary>
    /// These are Outlook object-model enumeration values; `OlExchangePublicFolder` is compared with
    /// a store's `ExchangeStoreType` when listing mailboxes.
    /// </summary>
    private const int OlFolderInbox = 6;



    private const int OlMailItem = 0;



    private const int OlFormatPlain = 1;



    private const int OlByValue = 1;



    private const int OlExchangePublicFolder = 2;



    private const int MaxFolders = 500;



    private const int MaxFolderDepth = 8;



    /// <summary>
    /// 2,097,152 bytes is 2 × 1024 × 1024, which is 2 MiB.
    /// </summary>
    private const long MaxInlineImageBytes = 2_097_152;







    /// <summary>
    /// These are MAPI property tags in the DASL schema form. The last four hex digits give the
    /// property type: 001F is a Unicode string, 000B a boolean and 0102 binary.
    /// </summary>
    private const string PrSenderName = "http://schemas.microsoft.com/mapi/proptag/0x0C1A001F";



    private const string PrSenderEmail = "http://schemas.microsoft.com/mapi/proptag/0x0C1F001F";



    private const string PrSenderSmtp = "http://schemas.microsoft.com/mapi/proptag/0x5D01001F";



    private const string PrHasAttach = "http://schemas.microsoft.com/mapi/proptag/0x0E1B000B";



    private const string PrInternetMessageId = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";



    private const string PrInReplyTo = "http://schemas.microsoft.com/mapi/proptag/0x1042001F";



    private const string PrInternetReferences = "http://schemas.microsoft.com/mapi/proptag/0x1039001F";



    private const string PrBody = "http://schemas.microsoft.com/mapi/proptag/0x1000001F";



    private const string PrAttachDataBin = "http://schemas.microsoft.com/mapi/proptag/0x37010102";



    private const string PrAttachContentId = "http://schemas.microsoft.com/mapi/proptag/0x3712001F";



    private const string PrAttachMimeTag = "http://schemas.microsoft.com/mapi/proptag/0x370E001F";







    // ---- HRESULTs ---------------------------------------------------



    private const int EAbort = unchecked((int)0x80004004);



    /// <summary>
    /// These codes are above int.MaxValue, so they are cast `unchecked` and wrap to the negative
    /// values that `COMException.HResult` carries.
    /// </summary>
    private const int CoEServerExecFailure = unchecked((int)0x80080005);



    private const int RpcECallRejected = unchecked((int)0x80010001);



    private const int RpcEDisconnected = unchecked((int)0x80010108);



    private const int RpcSServerUnavailable = unchecked((int)0x800706BA);



    private const int RpcSCallFailed = unchecked((int)0x800706BE);



    private const int CoEObjNotConnected = unchecked((int)0x800401FD);



    private const int MapiENetworkError = unchecked((int)0x80040115);



    private const int MapiEFailOneProvider = unchecked((int)0x8004011D);







    private readonly string _tempDirectory;



    private readonly ILogger<OutlookComConnection> _logger;



    /// <summary>
    /// A queue of pending work items, held as plain actions.
    /// </summary>
    private readonly BlockingCollection<Action> _queue = new();



    private readonly Lock _startLock = new();

    /// <summary>
    /// Folder references are keyed by name without regard to letter case, so "Inbox" and "INBOX"
    /// find the same entry.
    /// </summary>
    private readonly Dictionary<string, FolderRef> _folderRefs = new(StringComparer.OrdinalIgnoreCase);



    private Thread? _thread;



    /// <summary>
    /// This is null unless the constructor received a delegate that supplies the Application
    /// object.
    /// </summary>
    private readonly Func<object>? _createApplication;



    /// <summary>
    /// `_application` and `_session` are `dynamic`, so every member access on them is bound at run
    /// time.
    /// </summary>
    private dynamic? _application;



    private dynamic? _session;







    /// <summary>
    /// Without <paramref name="application"/> Outlook is reached through its ProgID; with it, the
    /// delegate hands over the Outlook Application object in place of creating one.
    /// </summary>
    public OutlookComConnection(string tempDirectory, ILogger<OutlookComConnection> logger, Func<object>? application = null)



    {



        _tempDirectory = tempDirectory;



        _logger = logger;

        _createApplication = application;



    }







    /// <summary>
    /// This throws until `_session` is set, which is why each operation connects before reading it.
    /// </summary>
    private object Namespace => _session ?? throw new OutlookException("Outlook: not connected.", null);







    // ---- public API -------------------------------------------------



    public Task<IReadOnlyList<OutlookMailboxInfo>> ListMailboxesAsync(bool startOutlook, CancellationToken ct)



    {



        return RunAsync(() =>



        {



            Connect(startOutlook);



            dynamic session = Namespace!;



            // If this read yields null, the `defaultStore != null` test below keeps every mailbox
            // from being marked default.
            string? defaultStore = Try(() => (string)session.DefaultStore.StoreID);



            List<OutlookMailboxInfo> mailboxes = [];



            dynamic stores = session.Stores;



            int count = stores.Count;



            // COM collections are 1-based, so the loop runs from 1 to `Count` inclusive.
            for (int i = 1; i <= count; i++)



            {



                try



                {



                    dynamic store = stores[i];



                    // `Try` returns an `int?`; null is not equal to 2, so a store whose type can't
                    // be read is still listed.
                    if (Try(() => (int?)store.ExchangeStoreType) == OlExchangePublicFolder)



                    {



                        continue;



                    }



                    string name = (string)store.DisplayName;



                    string? storeId = Try(() => (string)store.StoreID);



                    mailboxes.Add(new OutlookMailboxInfo(



                        name,



                        defaultStore != null && string.Equals(storeId, defaultStore, StringComparison.Ordinal)));



                }



                catch (COMException e)



                {



                    // A `COMException` on one store only skips that store and is logged with its
                    // HRESULT as eight hex digits; the loop goes on to the next one.
                    _logger.LogInformation("Outlook store {Index} of {Count} skipped (0x{HResult:X8})", i, count, e.HResult);



                }



            }



            // Sorting descending on a bool puts true first, and LINQ ordering is stable. For
            // example, A(false), B(true), C(false) becomes B, A, C.
            IReadOnlyList<OutlookMailboxInfo> sorted = [.. mailboxes.OrderByDescending(static m => m.IsDefault)];



            return sorted;



        }, ct, "list mailboxes");



    }







    public Task<IReadOnlyList<OutlookFolderInfo>> ListFoldersAsync(



        string? mailbox, bool startOutlook, CancellationToken ct)



    {



        return RunAsync(() => ListFolders(startOutlook, mailbox), ct, "list folders");



    }







    public Task<OutlookFolderSnapshot> ReadFolderAsync(



        string? mailbox, string? folder, int max, bool startOutlook, CancellationToken ct)



    {



        return RunAsync(() =>



        {



            Connect(startOutlook);



            (object resolvedFolder, FolderRef target) = ResolveFolder(mailbox, folder);



            // `Math.Max` turns a `max` of 0 or below into 1. For example, max = -5 reads one row.
            return new OutlookFolderSnapshot(



                target.StoreId,



                target.Name,



                target.IsDeletedItems,



                ReadTable(resolvedFolder, Math.Max(1, max)));



        }, ct, "read folder");



    }







    public Task<IReadOnlyList<OutlookFolderCheck>> TestAsync(



        string? mailbox, IReadOnlyList<string> folders, bool startOutlook, CancellationToken ct)



    {



        return RunAsync(() =>



        {



            Connect(startOutlook);



            List<OutlookFolderCheck> checks = [];



            // Each folder is checked on its own, so one bad folder does not stop the others.
            foreach (string folder in folders)



            {



                try



                {
                    (dynamic resolved, _) = ResolveFolder(mailbox, folder);
                    int total = resolved.Items.Count;
                    checks.Add(new OutlookFolderCheck(folder, total, null));
                }
                catch (Exception e) when (e is COMException || e is OutlookException || e is RuntimeBinderException)
                {
                    // A failed folder is recorded with a null count and the translated error text,
                    // where a successful one carries its item count.
                    checks.Add(new OutlookFolderCheck(folder, null, Translate(e, "test folder").Message));
                }
            }

            // The cast makes the lambda's result type match the `IReadOnlyList` the method
            // returns, rather than `List`.
            return (IReadOnlyList<OutlookFolderCheck>)checks;
        }, ct, "test folders");
    }







    public Task<OutlookMessage> GetMessageAsync(string entryId, string? storeId, CancellationToken ct)



    {



        // `WithItem` looks up the item by entry ID and optional store ID, then hands it to
        // `ReadMessage`.
        return RunAsync(() => WithItem(entryId, storeId, ReadMessage), ct, "open message");



    }







    public Task SetUnreadAsync(string entryId, string? storeId, bool unread, CancellationToken ct)



    {



        return RunAsync(() =>



            WithItem(entryId, storeId, item =>



            {



                dynamic mailItem = item;



                // The item is written and saved only when its read state actually changes, so a
                // repeat call does no save.
                if ((bool)mailItem.UnRead != unread)



                {



                    mailItem.UnRead = unread;



                    mailItem.Save();



                }



                // `WithItem` takes a function, so the lambda returns a bool; callers of this
                // method see only a plain `Task`.
                return true;



            }), ct, "set read state");



    }







    public Task DeleteAsync(string entryId, string? storeId, CancellationToken ct)



    {



        return RunAsync(() =>



            WithItem(entryId, storeId, item =>



            {



                ((dynamic)item).Delete();



                // As with setting the read state, the bool return only satisfies `WithItem`'s
                // function signature.
                return true;



            }), ct, "delete");



    }
}
