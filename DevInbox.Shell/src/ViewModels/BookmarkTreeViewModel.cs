using System.Collections.ObjectModel;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DevInbox.Core.Text;

namespace DevInbox.Shell.ViewModels;

/// <summary>A folder node in the bookmarks tree.</summary>
public sealed partial class BookmarkFolderNode : BookmarkTreeNode
{
	readonly Action<BookmarkFolderNode> _toggled;

	internal BookmarkFolderNode(string key, string name, int depth, int count, bool isExpanded, Action<BookmarkFolderNode> toggled) : base(depth)
	{
		Key = key;
		Name = name;
		Count = count;
		_isExpanded = isExpanded;
		_toggled = toggled;
	}

	public string Key { get; }

	public string Name { get; }

	public int Count { get; internal set; }

	/// <summary>Rows under this folder, subfolders included.</summary>
	internal List<ItemRowViewModel> Rows { get; } = [];

	/// <summary>Collapsed folders carry the `+N` badge; open ones do not.</summary>
	[ObservableProperty,
	 NotifyPropertyChangedFor(nameof(ShowsNewBadge))]
	bool _isExpanded;

	/// <summary>Unseen items under here, subfolders included.</summary>
	[ObservableProperty,
	 NotifyPropertyChangedFor(nameof(HasNew),
		 nameof(NewBadgeText), nameof(ShowsNewBadge))]
	int _newCount;

	public bool HasNew => NewCount > 0;

	/// <summary>Only while collapsed — an open folder shows its children instead.</summary>
	public bool ShowsNewBadge => HasNew && !IsExpanded;

	public string NewBadgeText => "+" + NewCount.ToString(CultureInfo.CurrentCulture);

	public override string ToString() => Name;

	/// <summary>
	/// Fires on every change, including those Rebuild makes itself; the tree ignores those while
	/// rebuilding.
	/// </summary>
	partial void OnIsExpandedChanged(bool value)
		=> _toggled(this);
}

/// <summary>A bookmark row in the tree.</summary>
public sealed class BookmarkLinkNode : BookmarkTreeNode
{
	public BookmarkLinkNode(ItemRowViewModel row, int depth) : base(depth)
		=> Row = row;

	public ItemRowViewModel Row { get; }

	public override string ToString() => Row.Title;
}

/// <summary>A hierarchical folder tree over the bookmark collection; folders start collapsed.</summary>
public sealed partial class BookmarkTreeViewModel : ObservableObject
{
	/// <summary>
	/// Keys join folder names with this control character; two different paths share a key only if
	/// a folder name contains it.
	/// </summary>
	const char PathSeparator = '\x1f';

	readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
	readonly Dictionary<string, BookmarkFolderNode> _folders = new(StringComparer.Ordinal);
	/// <summary>
	/// Compared by reference, so rows that are equal by value still keep separate nodes.
	/// </summary>
	readonly Dictionary<ItemRowViewModel, BookmarkLinkNode> _links = new(ReferenceEqualityComparer.Instance);
	bool _rebuilding;
	IReadOnlyList<ItemRowViewModel> _rows = [];

	/// <summary>The flattened tree: each visible folder followed by its visible contents.</summary>
	public ObservableCollection<BookmarkTreeNode> Lines { get; } = [];

	[ObservableProperty]
	string _searchText = string.Empty;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoMatches))]
	int _matchCount;

	public bool IsSearching => !string.IsNullOrWhiteSpace(SearchText);

	/// <summary>
	/// False for an empty collection, so only a search that filters every row out reports no
	/// matches.
	/// </summary>
	public bool HasNoMatches => IsSearching && MatchCount == 0 && _rows.Count > 0;

	public void SetRows(IReadOnlyList<ItemRowViewModel> rows)
	{
		_rows = rows;
		Rebuild();
	}

	[RelayCommand]
	void ClearSearch() => SearchText = string.Empty;

	[RelayCommand]
	void ExpandAll() => SetAllExpanded(true);

	[RelayCommand]
	void CollapseAll() => SetAllExpanded(false);

	public BookmarkLinkNode? FirstLink => Lines.OfType<BookmarkLinkNode>().FirstOrDefault();

	/// <summary>Re-reads unseen counts from the rows, folder by folder.</summary>
	public void RefreshNewCounts()
	{
		foreach (var folder in _folders.Values)
			folder.NewCount = folder.Rows.Count(static r => r.IsNew);
	}

	/// <summary>Opens every folder leading to a row and returns the row's node.</summary>
	public BookmarkLinkNode? Reveal(ItemRowViewModel row)
	{
		if (!_rows.Contains(row))
			return null;

		var path = row.Item.Folder;
		// Starts at 1 so every ancestor opens along with the row's own folder: path ["a","b"] adds
		// the key of "a" and the key of "a" joined with "b". A root-level row adds nothing.
		for (var i = 1; i <= path.Count; i++)
			_expanded.Add(KeyOf(path.Take(i)));

		// A row under a closed folder was never listed, so its node exists only after this rebuild.
		Rebuild();
		return _links.GetValueOrDefault(row);
	}

	void SetAllExpanded(bool expanded)
	{
		// Cleared first, so expanding opens only folders that hold at least one row.
		_expanded.Clear();
		if (expanded)
			foreach (var row in _rows)
			{
				var path = row.Item.Folder;
				for (var i = 1; i <= path.Count; i++)
					_expanded.Add(KeyOf(path.Take(i)));
			}

		Rebuild();
	}

	void OnFolderToggled(BookmarkFolderNode folder)
	{
		if (_rebuilding)
			return;	// Rebuild sets the folders' state itself

		if (folder.IsExpanded)
			_expanded.Add(folder.Key);
		else
			_expanded.Remove(folder.Key);
		Rebuild();
	}

	void Rebuild()
	{
		// Setting IsExpanded below calls OnFolderToggled; this flag keeps that from starting a
		// nested rebuild.
		_rebuilding = true;
		try
		{
			var terms = KeywordParser.Parse(SearchText);
			var rows = terms.Count is 0
				? _rows
				: _rows.Where(r => Matches(r, terms)).ToList();
			MatchCount = rows.Count;

			var lines = new List<BookmarkTreeNode>();
			var seenFolders = new HashSet<string>(StringComparer.Ordinal);
			var liveLinks = new HashSet<ItemRowViewModel>(ReferenceEqualityComparer.Instance);

			// Folder nodes outlive rebuilds, so their rows and counts are reset before recounting.
			foreach (var folder in _folders.Values)
			{
				folder.Rows.Clear();
				folder.Count = 0;
			}

			foreach (var row in rows)
			{
				var path = row.Item.Folder;
				var visible = true;
				for (var i = 0; i < path.Count; i++)
				{
					var key = KeyOf(path.Take(i + 1));
					var folder = Folder(key, path[i], i);
					folder.Rows.Add(row);
					folder.Count++;

					// Add runs first so a hidden folder is still recorded and not dropped as stale
					// below.
					if (seenFolders.Add(key) && visible)
						lines.Add(folder);

					// A search opens every folder on a match's path without touching _expanded, so
					// clearing it restores the earlier open state.
					folder.IsExpanded = terms.Count > 0 || _expanded.Contains(key);
					// Once any ancestor is closed, deeper folders and the row are counted but not
					// listed.
					visible &= folder.IsExpanded;
				}

				liveLinks.Add(row);
				if (visible)
					lines.Add(Link(row, path.Count));
			}

			// Folders left with no row, including ones a search filtered out, are dropped; a later
			// node is recreated with its state from _expanded.
			foreach (var stale in _folders.Keys.Where(k => !seenFolders.Contains(k)).ToList())
				_folders.Remove(stale);
			foreach (var stale in _links.Keys.Where(r => !liveLinks.Contains(r)).ToList())
				_links.Remove(stale);

			// Each folder's own rows are grouped right beneath it, then merged
			// into the bound collection in place.
			CollectionMerge.MergeInto(Lines, Group(lines));
			// Counts come from the refilled Rows, so during a search the badges count matches
			// only.
			RefreshNewCounts();
			OnPropertyChanged(nameof(FirstLink));
		}
		finally
		{
			_rebuilding = false;
		}
	}

	/// <summary>Orders the flat lines so that each folder is followed
	/// by its subtree right beneath it.</summary>
	static List<BookmarkTreeNode> Group(List<BookmarkTreeNode> lines)
	{
		var result = new List<BookmarkTreeNode>(lines.Count);
		var used = new bool[lines.Count];

		// The rows that carry a level; rows sharing a level are siblings.
		void Take(int start, int depth)
		{
			for (var i = start; i < lines.Count; i++)
			{
				if (used[i] || lines[i].Depth != depth)
					continue;

				used[i] = true;
				result.Add(lines[i]);
				if (lines[i] is BookmarkFolderNode folder)
					TakeChildren(folder, i + 1);
			}
		}

		// Rows directly inside the folder — one level down, inside its block.
		void TakeChildren(BookmarkFolderNode folder, int start)
		{
			// A folder is always listed before its contents, so the search for children starts
			// just past it.
			for (var i = start; i < lines.Count; i++)
			{
				if (used[i] || lines[i].Depth != folder.Depth + 1 || !IsInside(lines[i], folder))
					continue;

				used[i] = true;
				result.Add(lines[i]);
				if (lines[i] is BookmarkFolderNode child)
					TakeChildren(child, i + 1);
			}
		}

		// Depth 0 holds the root folders and any rows outside every folder.
		Take(0, 0);
		return result;
	}

	/// <summary>
	/// The separator is appended so folder "ab" does not count as inside "a".
	/// </summary>
	static bool IsInside(BookmarkTreeNode node, BookmarkFolderNode folder)
		=> node switch
		{
			BookmarkFolderNode f => f.Key.StartsWith(folder.Key + PathSeparator, StringComparison.Ordinal),
			BookmarkLinkNode l => KeyOf(l.Row.Item.Folder) == folder.Key,
			_ => false,
		};

	BookmarkFolderNode Folder(string key, string name, int depth)
	{
		if (!_folders.TryGetValue(key, out var node))
		{
			node = new BookmarkFolderNode(key, name, depth, 0, _expanded.Contains(key), OnFolderToggled);
			_folders[key] = node;
		}

		return node;
	}

	BookmarkLinkNode Link(ItemRowViewModel row, int depth)
	{
		// A row whose folder depth changed gets a fresh node at the new depth.
		if (!_links.TryGetValue(row, out var node) || node.Depth != depth)
		{
			node = new BookmarkLinkNode(row, depth);
			_links[row] = node;
		}

		return node;
	}

	static bool Matches(ItemRowViewModel row, IReadOnlyList<string> terms)
	{
		var item = row.Item;
		// Every term must match, each in the title, the URL or any folder name, ignoring case; a
		// missing URL matches nothing.
		return terms.All(t =>
			item.Title.Contains(t, StringComparison.OrdinalIgnoreCase)
			|| (item.Url?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false)
			|| Enumerable.Any(item.Folder, f => f.Contains(t, StringComparison.OrdinalIgnoreCase)));
	}

	static string KeyOf(IEnumerable<string> path) => string.Join(PathSeparator, path);

	partial void OnSearchTextChanged(string value)
	{
		OnPropertyChanged(nameof(IsSearching));
		Rebuild();
		// Raised after Rebuild so it reflects the new match count.
		OnPropertyChanged(nameof(HasNoMatches));
	}
}
