using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Providers.Bookmarks;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>Drives the dialog that names a bookmark panel and builds its tree: links and
/// folders added at the selection (a folder selected means inside it, a link selected means
/// beside it), hauled with move up/down/in/out — the rules the old inline tree imposed on a
/// drop, as buttons. The tree edits a working copy; <see cref="Apply"/> is the only place the
/// real <see cref="BookmarkPanelSettings"/> changes, so Cancel throws the whole edit away.</summary>
public sealed partial class BookmarkPanelDialogViewModel : ObservableObject
{
    private readonly BookmarkPanelSettings _panel;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// A hidden root holds the top-level entries, so every visible node has a non-null Parent. Its
    /// empty name is never saved, because Apply writes only its children and All skips it.
    /// </summary>
    private readonly BookmarkEditNode _root = BookmarkEditNode.NewFolder(string.Empty);

    public BookmarkPanelDialogViewModel(BookmarkPanelSettings panel, IDialogService dialogs, bool isNew)
    {
        ArgumentNullException.ThrowIfNull(panel);
        _panel = panel;
        _dialogs = dialogs;
        IsNew = isNew;
        _name = panel.Name;
        foreach (var item in panel.Items) _root.Add(BookmarkEditNode.From(item));
    }

    public bool IsNew { get; }

    public string Heading => IsNew ? L.T("BookmarkPanel_TitleNew") : L.T("BookmarkPanel_TitleEdit");

    /// <summary>Bound to the <see cref="TreeView"/>. Edited in place — its selection is the one
    /// the view wrote, so it must never be replaced.</summary>
    public ObservableCollection<BookmarkEditNode> Roots => _root.Children;

    [ObservableProperty]
    private string _name;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection), nameof(IsBookmarkSelected)),
     NotifyCanExecuteChangedFor(nameof(RemoveCommand), nameof(MoveUpCommand), nameof(MoveDownCommand), nameof(MoveInCommand), nameof(MoveOutCommand))]
    private BookmarkEditNode? _selected;

    [ObservableProperty]
    private string? _status;

    public bool HasSelection => Selected is not null;
    public bool IsBookmarkSelected => Selected is { IsFolder: false };

    /// <summary>Raised when a node is added, so the view can focus its name field and let the
    /// user type a name straight away — an empty node cannot be saved, so a bare Add would
    /// otherwise leave them hunting for where to click next.</summary>
    public event EventHandler<BookmarkEditNode>? NodeAdded;

    [RelayCommand]
    private void AddBookmark() => Insert(BookmarkEditNode.NewLink(string.Empty, string.Empty));

    [RelayCommand]
    private void AddFolder() => Insert(BookmarkEditNode.NewFolder(L.T("BookmarkPanel_NewFolder")));

    private void Insert(BookmarkEditNode node)
    {
        if (Selected is { IsFolder: true } folder)
        {
            folder.Add(node);
            folder.IsExpanded = true;        // otherwise the new child would be hidden
        }
        else if (Selected?.Parent is { } parent)
        {
            // A link is selected, so the new node goes just after it in the same parent.
            parent.Add(node, parent.Children.IndexOf(Selected) + 1);
        }
        else
        {
            _root.Add(node);                 // nothing selected: at the top
        }

        Select(node);
        NodeAdded?.Invoke(this, node);
    }

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void Remove()
    {
        if (Selected is not { } node || node.Parent is not { } parent) return;
        // Counts links only, nested ones included. A folder holding only empty subfolders counts 0
        // and is removed without asking.
        var count = BookmarksIn(node);
        // Removing an empty folder needs no asking; only real work gets confirmation.
        if (node.IsFolder && count > 0 &&
            !_dialogs.Confirm(L.F("BookmarkPanel_RemoveFolderConfirm", node.DisplayName, count))) return;

        var at = parent.Children.IndexOf(node);
        parent.Children.Remove(node);
        node.Parent = null;
        // Selects the node that moved into the removed slot, or the new last one. Removing index 2
        // of 3 selects index 1. With no siblings left, it selects the parent, or nothing at the
        // top level.
        Select(parent.Children.Count > 0
            ? parent.Children[Math.Min(at, parent.Children.Count - 1)]
            : parent == _root ? null : parent);
    }

    private bool CanRemove() => Selected is not null;

    [RelayCommand(CanExecute = nameof(CanMoveUp))]
    private void MoveUp() => Shift(-1);

    private bool CanMoveUp()
        => Selected?.Parent is { } p && p.Children.IndexOf(Selected) > 0;

    [RelayCommand(CanExecute = nameof(CanMoveDown))]
    private void MoveDown() => Shift(1);

    private bool CanMoveDown()
        => Selected?.Parent is { } p && p.Children.IndexOf(Selected) < p.Children.Count - 1;

    /// <summary>
    /// Relies on CanMoveUp and CanMoveDown to keep from + delta inside the list, because Move
    /// throws otherwise.
    /// </summary>
    private void Shift(int delta)
    {
        if (Selected?.Parent is not { } parent) return;
        var from = parent.Children.IndexOf(Selected);
        // Move, not remove-and-insert: an ObservableCollection reports that as one atomic step,
        // where a Remove followed by an Insert ran the bound tree over a half-finished list.
        parent.Children.Move(from, from + delta);
        // Selected does not change here, so its generated notification never fires. The buttons
        // still need re-checking for the new position.
        RefreshMoves();
    }

    [RelayCommand(CanExecute = nameof(CanMoveIn))]
    private void MoveIn()
    {
        if (Selected?.Parent is not { } parent || !CanMoveIn()) return;
        // The folder directly above becomes the new parent, which CanMoveIn guarantees.
        var above = parent.Children[parent.Children.IndexOf(Selected) - 1];
        Detach(Selected);
        above.Add(Selected);                 // the end of the folder's own list
        above.IsExpanded = true;
        // Re-selecting the same node expands its new ancestors and refreshes the buttons.
        // Assigning the same Selected raises nothing.
        Select(Selected);
    }

    private bool CanMoveIn()
    {
        if (Selected?.Parent is not { } parent) return false;
        var index = parent.Children.IndexOf(Selected);
        return index > 0 && parent.Children[index - 1].IsFolder;
    }

    [RelayCommand(CanExecute = nameof(CanMoveOut))]
    private void MoveOut()
    {
        // Needs a grandparent, so top-level nodes cannot move out. The node lands right after the
        // folder it left.
        if (Selected?.Parent is not { Parent: { } grandparent } parent) return;
        Detach(Selected);
        grandparent.Add(Selected, grandparent.Children.IndexOf(parent) + 1);
        Select(Selected);
    }

    private bool CanMoveOut() => Selected?.Parent is { Parent: not null };

    [RelayCommand]
    private void Import()
    {
        var path = _dialogs.PickOpenFile(L.T("BookmarkPanel_ImportFilter"));
        if (path is null) return;
        BookmarkImportResult result;
        // Only read failures are reported here. Any other exception from reading or parsing
        // propagates.
        try { result = BookmarkHtmlImport.Parse(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _dialogs.ShowError(L.F("BookmarkPanel_ImportFailed", ex.Message));
            return;
        }

        var added = result.Items.Select(BookmarkEditNode.From).ToList();
        // Imports always append at the top level, whatever is selected.
        foreach (var node in added) _root.Add(node);
        // Counts links only. An import of nothing but empty folders reports as empty.
        var count = added.Sum(BookmarksIn);
        Status = count == 0 ? L.T("BookmarkPanel_ImportEmpty")
            : result.Skipped > 0 ? L.F("BookmarkPanel_ImportedSkipped", count, result.Skipped)
            : L.F("BookmarkPanel_Imported", count);
        if (added.Count > 0) Select(added[0]);
    }

    /// <summary>Validates and writes the dialog's state into the panel's settings. Returns the
    /// reason the edit cannot be applied, or null on success. Validation lives here rather than in
    /// the view so it can scroll the offending node into sight — focus cannot cross the dialog's
    /// tabs to a node on the Bookmarks tab otherwise.</summary>
    public string? Apply()
    {
        if (string.IsNullOrWhiteSpace(Name)) return L.T("FeedPanel_NameRequired");
        Uri link = null!;
        // Pre-order walk, so the first invalid node in tree order is the one selected and
        // reported.
        foreach (var node in All(_root))
        {
            if (node.IsFolder)
            {
                if (string.IsNullOrWhiteSpace(node.Name))
                {
                    Select(node);
                    return L.T("BookmarkPanel_FolderNameRequired");
                }
                continue;
            }
            if (!BookmarkProvider.TryNormalizeUrl(node.Url, out link!))
            {
                Select(node);
                return L.F("BookmarkPanel_InvalidUrl", node.DisplayName);
            }
            // Normalized here so the stored tree carries the same token the dashboard produces.
            node.Url = link.AbsoluteUri;
            if (string.IsNullOrWhiteSpace(node.Name)) node.Name = link.Host;
        }

        // Reached only after every node has passed.
        _panel.Name = Name.Trim();
        _panel.Items = _root.Children.Select(ToSettings).ToList();
        return null;
    }

    /// <summary>
    /// Names are trimmed on save. A folder gets no Url and a link gets no Children.
    /// </summary>
    private static BookmarkNode ToSettings(BookmarkEditNode node) => node.IsFolder
        ? new BookmarkNode { Id = node.Id, Name = node.Name.Trim(), Children = [.. node.Children.Select(ToSettings)] }
        : new BookmarkNode { Id = node.Id, Name = node.Name.Trim(), Url = node.Url };

    private static IEnumerable<BookmarkEditNode> All(BookmarkEditNode node)
        => node.Children.SelectMany(c => All(c).Prepend(c));

    private static int BookmarksIn(BookmarkEditNode node)
        => node.IsFolder ? node.Children.Sum(BookmarksIn) : 1;

    private static void Detach(BookmarkEditNode node)
    {
        node.Parent?.Children.Remove(node);
        node.Parent = null;
    }

    private void Select(BookmarkEditNode? node)
    {
        // Clears the old flag, so at most one node has IsSelected set.
        if (Selected is not null && Selected != node) Selected.IsSelected = false;
        // Expands every ancestor below the hidden root, so the selection is visible.
        for (var p = node?.Parent; p is not null && p != _root; p = p.Parent) p.IsExpanded = true;
        Selected = node;
        if (node is not null) node.IsSelected = true;
        RefreshMoves();
    }

    /// <summary>Explicit rather than leaning on the property-changed routing: the Move* relays
    /// are on <see cref="MoveUpCommand"/> and so on, and re-raising them unconditionally costs
    /// nothing on a selection change.</summary>
    private void RefreshMoves()
    {
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
        MoveInCommand.NotifyCanExecuteChanged();
        MoveOutCommand.NotifyCanExecuteChanged();
    }
}
