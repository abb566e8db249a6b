// Stand-in for the Outlook desktop program's object model (Microsoft.Office.Interop.Outlook):
// a folder's Table (Folder.GetTable) and its Columns.
namespace Outlook.Stub;

/// <summary>
/// Rows over a folder's items, read page by page with <see cref="GetArray"/>. A cell the item has
/// no value for holds the MAPI error code 0x8004010F, as Outlook's tables do.
/// </summary>
public sealed class Table(List<MailItem> rows)
{
    private List<MailItem> _rows = rows;
    private int _position;

    public Columns Columns { get; } = new();

    public bool EndOfTable => _position >= _rows.Count;

    /// <summary>Orders the rows by one column, e.g. "[ReceivedTime]", and starts over at the first.</summary>
    public void Sort(string sortProperty, bool descending)
    {
        var column = sortProperty.Trim().TrimStart('[').TrimEnd(']');
        if (!MailItem.IsColumn(column)) throw Mapi.InvalidArgument(sortProperty);
        _rows = descending
            ? [.. _rows.OrderByDescending(r => r.Cell(column))]
            : [.. _rows.OrderBy(r => r.Cell(column))];
        _position = 0;
    }

    /// <summary>The next rows, at most <paramref name="maxRows"/>: one row per item, one column per added column.</summary>
    public object[,] GetArray(int maxRows)
    {
        var count = Math.Min(maxRows, _rows.Count - _position);
        var result = new object[count, Columns.Names.Count];
        for (var row = 0; row < count; row++)
        {
            for (var column = 0; column < Columns.Names.Count; column++)
                result[row, column] = _rows[_position + row].Cell(Columns.Names[column]) ?? Mapi.NotFoundCode;
        }
        _position += count;
        return result;
    }
}

/// <summary>The columns a table reads, by property name or MAPI property tag.</summary>
public sealed class Columns
{
    private readonly List<string> _names = [];

    internal IReadOnlyList<string> Names => _names;

    public void RemoveAll() => _names.Clear();

    public void Add(string name)
    {
        if (!MailItem.IsColumn(name)) throw Mapi.InvalidArgument(name);
        _names.Add(name);
    }
}
