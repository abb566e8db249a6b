// Stand-in for the Outlook desktop program's object model (Microsoft.Office.Interop.Outlook):
// the Stores collection and a Store (one mailbox or data file of the profile).
using System.Runtime.CompilerServices;

namespace Outlook.Stub;

/// <summary>The profile's stores, 1-based as every Outlook collection.</summary>
public sealed class Stores(IReadOnlyList<Store> stores)
{
    public int Count => stores.Count;

    public Store Item(int index)
        => index >= 1 && index <= stores.Count ? stores[index - 1] : throw Mapi.NotFound($"store {index}");

    /// <summary>The default member Outlook's collections have, named apart from <see cref="Item"/>.</summary>
    [IndexerName("At")]
    public Store this[int index] => Item(index);
}

/// <summary>
/// One mailbox: a root folder (named after the mailbox) holding an Inbox and a Deleted Items folder.
/// <paramref name="exchangeStoreType"/> 2 is a public folders store.
/// </summary>
public sealed class Store
{
    private const int FolderDeletedItems = 3;
    private const int FolderInbox = 6;

    private readonly Folder _root;

    public Store(string displayName, int exchangeStoreType = 0)
    {
        DisplayName = displayName;
        ExchangeStoreType = exchangeStoreType;
        _root = new Folder(this, displayName, 0);
        Inbox = _root.Folders.Add("Inbox");
        DeletedItems = _root.Folders.Add("Deleted Items");
    }

    public string DisplayName { get; }

    public string StoreID { get; } = Mapi.NewId();

    public int ExchangeStoreType { get; }

    /// <summary>The store's Inbox (the default folder of kind 6).</summary>
    public Folder Inbox { get; }

    /// <summary>The store's Deleted Items (the default folder of kind 3).</summary>
    public Folder DeletedItems { get; }

    public Folder GetRootFolder() => _root;

    public Folder GetDefaultFolder(int folderType) => folderType switch
    {
        FolderInbox => Inbox,
        FolderDeletedItems => DeletedItems,
        _ => throw Mapi.NotFound($"default folder {folderType}"),
    };
}
