// Stand-in for the Outlook desktop program's object model (Microsoft.Office.Interop.Outlook):
// Application (what the "Outlook.Application" ProgID creates), its MAPI NameSpace and Recipient.
namespace Outlook.Stub;

/// <summary>The Outlook program: hands out its one MAPI session.</summary>
public sealed class Application(NameSpace session)
{
    public NameSpace GetNamespace(string type)
        => string.Equals(type, "MAPI", StringComparison.OrdinalIgnoreCase) ? session : throw Mapi.InvalidArgument(type);
}

/// <summary>
/// The MAPI session of one profile: the stores added to the profile, the default one among them,
/// and a directory of mailboxes reachable only by address (e.g. team mailboxes not added to the
/// profile).
/// </summary>
public sealed class NameSpace(IReadOnlyList<Store> stores, Store defaultStore, IReadOnlyDictionary<string, Store>? directory = null)
{
    private readonly IReadOnlyDictionary<string, Store> _directory =
        new Dictionary<string, Store>(directory ?? new Dictionary<string, Store>(), StringComparer.OrdinalIgnoreCase);

    public Store DefaultStore => defaultStore;

    public Stores Stores { get; } = new(stores);

    /// <summary>The stand-in has one profile and its session is always open: logging on changes nothing.</summary>
    public void Logon(object profile, object password, object showDialog, object newSession)
    {
    }

    public Recipient CreateRecipient(string recipientName) => new(recipientName, _directory);

    public Folder GetSharedDefaultFolder(Recipient recipient, int folderType)
        => (recipient.Mailbox ?? throw Mapi.NotFound(recipient.Name)).GetDefaultFolder(folderType);

    public Folder GetFolderFromID(string entryIdFolder, object? entryIdStore = null)
        => AllFolders(entryIdStore).FirstOrDefault(f => f.EntryID == entryIdFolder) ?? throw Mapi.NotFound(entryIdFolder);

    public object GetItemFromID(string entryIdItem, object? entryIdStore = null)
        => AllFolders(entryIdStore).SelectMany(f => f.Items.All).FirstOrDefault(i => i.EntryID == entryIdItem)
           ?? throw Mapi.NotFound(entryIdItem);

    public bool CompareEntryIDs(string firstEntryId, string secondEntryId)
        => string.Equals(firstEntryId, secondEntryId, StringComparison.OrdinalIgnoreCase);

    /// <summary>Every folder of every store, or of the one store the id names.</summary>
    private IEnumerable<Folder> AllFolders(object? storeId)
        => stores.Concat(_directory.Values)
            .Where(s => storeId is not string id || id.Length == 0 || s.StoreID == id)
            .SelectMany(s => s.GetRootFolder().SelfAndDescendants());
}

/// <summary>An address to resolve against the directory.</summary>
public sealed class Recipient(string name, IReadOnlyDictionary<string, Store> directory)
{
    public string Name => name;

    /// <summary>The mailbox the address resolved to; null until <see cref="Resolve"/> found it.</summary>
    internal Store? Mailbox { get; private set; }

    public bool Resolve()
    {
        Mailbox = directory.GetValueOrDefault(name.Trim());
        return Mailbox is not null;
    }
}
