// Stand-in for the Outlook desktop program's object model (Microsoft.Office.Interop.Outlook):
// a MailItem, its Attachments, an Attachment and the PropertyAccessor both offer.
namespace Outlook.Stub;

/// <summary>
/// A mail in a folder. Properties that are set change the item; the folder's tables see them
/// only after <see cref="Save"/>.
/// </summary>
public sealed class MailItem
{
    private const int FormatHtml = 2;

    /// <summary>Table columns by name (Outlook properties and MAPI property tags) and how an item fills them.</summary>
    private static readonly Dictionary<string, Func<MailItem, object?>> TableColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["EntryID"] = m => m.EntryID,
        ["Subject"] = m => m.Subject,
        ["ReceivedTime"] = m => m.ReceivedTime,
        ["CreationTime"] = m => m.CreationTime,
        ["UnRead"] = m => m._savedUnRead,
        [Mapi.ProptagPrefix + "0x0C1A001F"] = m => m.SenderName,
        [Mapi.ProptagPrefix + "0x5D01001F"] = m => m.SenderSmtpAddress,
        [Mapi.ProptagPrefix + "0x0C1F001F"] = m => m.SenderEmailAddress,
        [Mapi.ProptagPrefix + "0x0E1B000B"] = m => m.Attachments.Count > 0,
        [Mapi.ProptagPrefix + "0x1035001F"] = m => m.InternetMessageId,
        [Mapi.ProptagPrefix + "0x1042001F"] = m => m.InReplyTo,
        [Mapi.ProptagPrefix + "0x1039001F"] = m => m.References,
        [Mapi.ProptagPrefix + "0x1000001F"] = m => m.Body,
    };

    private bool _savedUnRead;

    public MailItem() => PropertyAccessor = new PropertyAccessor(name =>
        name.StartsWith(Mapi.ProptagPrefix, StringComparison.OrdinalIgnoreCase) ? Cell(name) : null);

    public string EntryID { get; private set; } = Mapi.NewId();

    public string Subject { get; set; } = "";

    public string? SenderName { get; init; }

    /// <summary>The sender's address as the transport gave it (an Exchange DN for internal mail).</summary>
    public string? SenderEmailAddress { get; init; }

    /// <summary>The sender's SMTP address (PR_SENDER_SMTP_ADDRESS), read through the PropertyAccessor.</summary>
    public string? SenderSmtpAddress { get; init; }

    public DateTime ReceivedTime { get; init; }

    public DateTime CreationTime { get; init; }

    /// <summary>1 plain text, 2 HTML, 3 rich text.</summary>
    public int BodyFormat { get; set; } = FormatHtml;

    public string HTMLBody { get; set; } = "";

    public string Body { get; set; } = "";

    public string To { get; set; } = "";

    public string CC { get; set; } = "";

    /// <summary>Message-ID (PR_INTERNET_MESSAGE_ID).</summary>
    public string? InternetMessageId { get; init; }

    /// <summary>In-Reply-To (PR_IN_REPLY_TO_ID).</summary>
    public string? InReplyTo { get; init; }

    /// <summary>References (PR_INTERNET_REFERENCES).</summary>
    public string? References { get; init; }

    public bool UnRead { get; set; }

    public Attachments Attachments { get; } = new();

    public PropertyAccessor PropertyAccessor { get; }

    /// <summary>The folder holding the item; null once deleted for good.</summary>
    internal Folder? Parent { get; set; }

    public void Save() => _savedUnRead = UnRead;

    /// <summary>
    /// Moves the item to its store's Deleted Items, where it gets a new entry id; inside Deleted
    /// Items it is deleted for good.
    /// </summary>
    public void Delete()
    {
        var folder = Parent ?? throw Mapi.NotFound(EntryID);
        folder.Items.Remove(this);
        if (folder == folder.Store.DeletedItems) return;
        EntryID = Mapi.NewId();
        folder.Store.DeletedItems.Items.Add(this);
    }

    internal static bool IsColumn(string name) => TableColumns.ContainsKey(name);

    /// <summary>The item's value for a table column or property tag; null where it has none.</summary>
    internal object? Cell(string name) => TableColumns.TryGetValue(name, out var read) ? read(this) : null;
}

/// <summary>The attachments of a mail, 1-based.</summary>
public sealed class Attachments
{
    private readonly List<Attachment> _attachments = [];

    public int Count => _attachments.Count;

    public Attachment Item(int index)
        => index >= 1 && index <= _attachments.Count ? _attachments[index - 1] : throw Mapi.NotFound($"attachment {index}");

    public Attachment Add(Attachment attachment)
    {
        _attachments.Add(attachment);
        return attachment;
    }
}

/// <summary>
/// One attachment. <paramref name="type"/> 1 is by value: only then are the bytes readable as
/// PR_ATTACH_DATA_BIN; any attachment can be saved to a file. An inline image carries its content
/// id and MIME type.
/// </summary>
public sealed class Attachment
{
    private const int ByValue = 1;

    private readonly byte[] _content;

    public Attachment(string fileName, byte[] content, int type = ByValue, string? contentId = null, string? mimeType = null)
    {
        FileName = fileName;
        _content = content;
        Type = type;
        var properties = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            [Mapi.ProptagPrefix + "0x3712001F"] = contentId,
            [Mapi.ProptagPrefix + "0x370E001F"] = mimeType,
            [Mapi.ProptagPrefix + "0x37010102"] = type == ByValue ? content : null,
        };
        PropertyAccessor = new PropertyAccessor(properties.GetValueOrDefault);
    }

    public string FileName { get; }

    public string DisplayName => FileName;

    public int Size => _content.Length;

    public int Type { get; }

    public PropertyAccessor PropertyAccessor { get; }

    public void SaveAsFile(string path) => File.WriteAllBytes(path, _content);
}

/// <summary>Reads MAPI properties by schema name; one the object lacks raises "not found".</summary>
public sealed class PropertyAccessor(Func<string, object?> read)
{
    public object GetProperty(string schemaName) => read(schemaName) ?? throw Mapi.NotFound(schemaName);
}
