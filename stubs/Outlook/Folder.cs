// Stand-in for the Outlook desktop program's object model (Microsoft.Office.Interop.Outlook):
// a Folder (MAPIFolder), its Folders collection and its Items.
namespace Outlook.Stub;

/// <summary>A folder of a store; <see cref="DefaultItemType"/> 0 is a mail folder.</summary>
public sealed class Folder
{
    internal Folder(Store store, string name, int defaultItemType)
    {
        Store = store;
        Name = name;
        DefaultItemType = defaultItemType;
        Folders = new Folders(this);
        Items = new Items(this);
    }

    internal Store Store { get; }

    public string Name { get; }

    public string EntryID { get; } = Mapi.NewId();

    public string StoreID => Store.StoreID;

    public int DefaultItemType { get; }

    public Folders Folders { get; }

    public Items Items { get; }

    /// <summary>A table over the folder's items as they are now.</summary>
    public Table GetTable() => new([.. Items.All]);

    internal IEnumerable<Folder> SelfAndDescendants()
        => Folders.All.SelectMany(f => f.SelfAndDescendants()).Prepend(this);
}

/// <summary>The subfolders of a folder, 1-based, or by name ignoring case.</summary>
public sealed class Folders(Folder parent)
{
    private readonly List<Folder> _folders = [];

    internal IReadOnlyList<Folder> All => _folders;

    public int Count => _folders.Count;

    public Folder Item(int index)
        => index >= 1 && index <= _folders.Count ? _folders[index - 1] : throw Mapi.NotFound($"folder {index}");

    public Folder Item(string name)
        => _folders.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
           ?? throw Mapi.NotFound(name);

    /// <summary>Creates a subfolder; <paramref name="defaultItemType"/> 0 holds mail, 1 appointments, 2 contacts.</summary>
    public Folder Add(string name, int defaultItemType = 0)
    {
        if (_folders.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw Mapi.InvalidArgument($"a folder \"{name}\" exists");
        var folder = new Folder(parent.Store, name, defaultItemType);
        _folders.Add(folder);
        return folder;
    }
}

/// <summary>The items of a folder.</summary>
public sealed class Items(Folder folder)
{
    private readonly List<MailItem> _items = [];

    internal IReadOnlyList<MailItem> All => _items;

    public int Count => _items.Count;

    /// <summary>Stores a mail in the folder, as it stands.</summary>
    public MailItem Add(MailItem item)
    {
        item.Parent = folder;
        item.Save();
        _items.Add(item);
        return item;
    }

    internal void Remove(MailItem item)
    {
        _items.Remove(item);
        item.Parent = null;
    }
}
