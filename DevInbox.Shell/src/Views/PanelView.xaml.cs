/*
 * Code-behind that links a PanelViewModel to its item list, ticket search and bookmark tree,
 * re-attaching whenever the DataContext changes. It keeps the model's IsShown flag in step with
 * whether the view is loaded and visible. Once loaded it finds the list's ScrollViewer, which is
 * used to hold the reading position as items change and to count new items scrolled out above. Key
 * and mouse handlers turn input into view model calls and move focus between search boxes and
 * result lists.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DevInbox.Core.Models;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views;

public partial class PanelView : UserControl
{
    /// <summary>
    /// The attached view model; handlers that use it return early while it is null.
    /// </summary>
    private PanelViewModel? _vm;
    private ScrollViewer? _scroll;

    public PanelView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) => Attach(DataContext as PanelViewModel);

        IsVisibleChanged += (_, _) => UpdateShown();
        Loaded += (_, _) =>
        {
            _scroll ??= FindScrollViewer(List);
            if (_scroll is not null)
            {
                // Loaded can fire again after Unloaded, so the handler is removed before being
                // added to keep a single subscription.
                _scroll.ScrollChanged -= OnScrollChanged;
                _scroll.ScrollChanged += OnScrollChanged;
            }

            UpdateShown();
            UpdateNewAbove();
        };
        Unloaded += (_, _) => UpdateShown();
    }

    private void Attach(PanelViewModel? vm)
    {
        // Unsubscribing stops the previous model's collection and property changes from reaching
        // this view.
        if (_vm is not null)
        {
            _vm.Items.CollectionChanged -= OnItemsChanged;
            _vm.PropertyChanged -= OnPanelPropertyChanged;
            // This view no longer shows the old panel.
            _vm.IsShown = false;
        }

        _vm = vm;

        if (vm is not null)
        {
            vm.Items.CollectionChanged += OnItemsChanged;
            vm.PropertyChanged += OnPanelPropertyChanged;
        }
        UpdateShown();
    }

    /// <summary>
    /// IsShown is true only while the view is both loaded and visible; it is recomputed on attach,
    /// Loaded, Unloaded and visibility changes.
    /// </summary>
    private void UpdateShown()
    {
        if (_vm is not null)
            _vm.IsShown = IsVisible && IsLoaded;
    }

    // When items are added or removed above the visible viewport, shift the
    // scroll offset by the same amount so the row the user is reading stays put.
    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // With no scroll viewer, or at the very top, there is no position to preserve, so only the
        // new-above count is refreshed.
        if (_scroll is null || _scroll.VerticalOffset <= 0)
        {
            Dispatcher.BeginInvoke(UpdateNewAbove);
            return;
        }

        int offset = (int)_scroll.VerticalOffset;
        // The offset is compared with item indexes, as a count of rows above the viewport.
        // Example: offset 5 and two items added at index 0 give delta 2, so the view moves to 7
        // and the same row stays on top; other actions give 0.
        int delta = e.Action switch
        {
            NotifyCollectionChangedAction.Add when e.NewStartingIndex <= offset => e.NewItems?.Count ?? 0,
            NotifyCollectionChangedAction.Remove when e.OldStartingIndex < offset => -(e.OldItems?.Count ?? 0),
            _ => 0,
        };
        if (delta != 0)
            _scroll.ScrollToVerticalOffset(Math.Max(0, _scroll.VerticalOffset + delta));
        // Queued on the dispatcher so the count is taken after the current change and any offset
        // shift have been handled.
        Dispatcher.BeginInvoke(UpdateNewAbove);
    }

    private void OnPanelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PanelViewModel.NewCount))
        {
            UpdateNewAbove();
        }
        else if (e.PropertyName == nameof(PanelViewModel.IsTicketSearchOpen) && _vm?.IsTicketSearchOpen == true)
        {
            // Focus is queued so it runs after the current property change has been handled.
            Dispatcher.BeginInvoke(TicketSearchBox.Focus);
        }
    }

    private void OnTicketSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        switch (e.Key)
        {
            case Key.Escape:
                _vm.CloseTicketSearch();
                List.Focus();
                e.Handled = true;
                break;
            case Key.Down when _vm.TicketSearchResults.Count > 0:
                FocusTicketResult(0);
                e.Handled = true;
                break;
            // A single result is a straight ticket reference — Enter starts and
            // stops its timer without digging for an arrow key.
            case Key.Enter when _vm.TicketSearchResults.Count == 1:
                _vm.ToggleTimerCommand.Execute(_vm.TicketSearchResults[0]);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// UpdateLayout generates containers for the new selection so ContainerFromIndex can return one
    /// to focus; if none exists, focus stays where it was.
    /// </summary>
    private void FocusTicketResult(int index)
    {
        TicketSearchList.SelectedIndex = index;
        TicketSearchList.UpdateLayout();
        (TicketSearchList.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem)?.Focus();
    }

    private void OnTicketSearchListKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        // Escape is checked before the selection test, so it returns to the search box even with
        // no result selected.
        if (e.Key == Key.Escape)
        {
            TicketSearchBox.Focus();
            e.Handled = true;
            return;
        }
        if (TicketSearchList.SelectedItem is not ItemRowViewModel row) return;
        switch (e.Key)
        {
            case Key.Enter:
                _vm.Open(row);
                e.Handled = true;
                break;
            case Key.T when Keyboard.Modifiers == ModifierKeys.None:
                _vm.ToggleTimerCommand.Execute(row);
                e.Handled = true;
                break;
        }
    }

    private void OnTicketSearchResultClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm is not null && (sender as FrameworkElement)?.DataContext is ItemRowViewModel row)
            _vm.Open(row);
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e) => UpdateNewAbove();

    /// <summary>
    /// Counts IsNew rows among those above the viewport, capped at the item count. Example: offset
    /// 3.6 gives indexes 0 to 2; if two are new the button shows that count, and with none it
    /// collapses.
    /// </summary>
    private void UpdateNewAbove()
    {
        if (_vm is null || _scroll is null) return;

        int above = Math.Min((int)_scroll.VerticalOffset, _vm.Items.Count);
        int newAbove = 0;
        for (int i = 0; i < above; i++)
        {
            if (_vm.Items[i].IsNew)
                newAbove++;
        }

        NewAboveButton.Content = L.F("Panel_NewAbove", newAbove);
        NewAboveButton.Visibility = newAbove > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnNewAboveClick(object sender, RoutedEventArgs e)
    {
        // Reaching the top fires ScrollChanged, which recounts and collapses the button.
        _scroll?.ScrollToTop();
    }

    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        // A ContextMenu does not inherit the view's DataContext, so it is set by hand;
        // PlacementTarget anchors it to the button and IsOpen shows it on a normal click.
        if (MenuButton.ContextMenu is { } menu)
        {
            menu.DataContext = DataContext;
            menu.PlacementTarget = MenuButton;
            menu.IsOpen = true;
        }
    }

    private void OnRowClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm is null || (sender as FrameworkElement)?.DataContext is not ItemRowViewModel row) return;
        // Double-click or Ctrl+click opens in the browser, otherwise the row opens. A
        // double-click's first press arrives with ClickCount 1, so Open has already run.
        if (e.ClickCount == 2 || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            _vm.OpenInBrowserCommand.Execute(row);
            return;
        }
        _vm.Open(row);
    }

    private void OnTickerClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm is null || (sender as FrameworkElement)?.DataContext is not ItemRowViewModel row) return;
        _vm.OpenInBrowserCommand.Execute(row);
        // Marking the event handled keeps handlers further along its route from acting on the same
        // click.
        e.Handled = true;
    }

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm?.SelectedItem is not { } row)
            return;

        switch (e.Key)
        {
            case Key.Enter:
                _vm.Open(row);
                e.Handled = true;
                break;
            case Key.Space:
                _vm.ToggleReadCommand.Execute(row);
                e.Handled = true;
                break;
            // Only delete-capable providers react to Delete.
            case Key.Delete when _vm.CanDelete:
                _vm.DeleteCommand.Execute(row);
                e.Handled = true;
                break;
            // E and T act only with no modifiers and only when the panel supports completing or
            // time tracking.
            case Key.E when _vm.CanComplete && Keyboard.Modifiers == ModifierKeys.None:
                _vm.CompleteCommand.Execute(row);
                e.Handled = true;
                break;
            // T starts and stops the row's time timer.
            case Key.T when _vm.CanTrackTime && Keyboard.Modifiers == ModifierKeys.None:
                _vm.ToggleTimerCommand.Execute(row);
                e.Handled = true;
                break;
        }
    }

    private void OnBookmarkLineClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm is null)
            return;

        var line = (sender as FrameworkElement)?.DataContext;

        if (line is BookmarkFolderNode folder)
        {
            folder.IsExpanded = !folder.IsExpanded;
            return;
        }

        if (line is not ItemRowViewModel row)
            return;

        if (e.ClickCount == 2 || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            _vm.OpenInBrowserCommand.Execute(row);
            return;
        }
        _vm.Open(row);
    }

    private void OnBookmarkListKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm?.BookmarkTree is not { } tree) return;
        // Cases are tried in order, so Enter and Space on a folder toggle it before the Right and
        // Left cases; unmatched keys return unhandled so the list's own navigation still works.
        switch (BookmarkList.SelectedItem)
        {
            case BookmarkLinkNode link when e.Key == Key.Enter:
                _vm.Open(link.Row);
                break;
            // Enter and Space toggle the section; Right/Left expand and
            // collapse it, and Left on a child moves to its parent section.
            case BookmarkFolderNode folder when e.Key is Key.Enter or Key.Space:
                folder.IsExpanded = !folder.IsExpanded;
                break;
            case BookmarkFolderNode folder when e.Key == Key.Right && !folder.IsExpanded:
                folder.IsExpanded = true;
                break;
            case BookmarkFolderNode folder when e.Key == Key.Left && folder.IsExpanded:
                folder.IsExpanded = false;
                break;
            // Reached for Left on a link or an already collapsed folder; a top-level line returns
            // without setting Handled.
            case BookmarkTreeNode node when e.Key == Key.Left:
                if (node.Depth <= 0)
                    return;
                // Child line: go to its parent section.
                int at = tree.Lines.IndexOf(node);
                // The parent is the nearest earlier folder one level shallower. Example: A
                // (folder, depth 0), B (folder, depth 1), C (link, depth 2); Left on C searches A
                // and B and picks B.
                var parent = tree.Lines.Take(at).OfType<BookmarkFolderNode>().LastOrDefault(f => f.Depth == node.Depth - 1);
                if (parent is not null)
                    FocusBookmarkLine(tree.Lines.IndexOf(parent));
                break;
            // Ctrl+F matches whatever is selected, including nothing, and moves to the search box
            // with its text selected.
            case var _ when e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control:
                BookmarkSearchBox.Focus();
                BookmarkSearchBox.SelectAll();
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private void OnBookmarkSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm?.BookmarkTree is not { } tree) return;
        switch (e.Key)
        {
            // Enter opens the tree's first link if any; Escape clears the search only while one is
            // active, otherwise it goes unhandled; Down moves into the first line.
            case Key.Enter when tree.FirstLink is { } link:
                _vm.Open(link.Row);
                break;
            case Key.Escape when tree.IsSearching:
                tree.SearchText = string.Empty;
                break;
            case Key.Down when tree.Lines.Count > 0:
                FocusBookmarkLine(0);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private void FocusBookmarkLine(int index)
    {
        // ScrollIntoView and UpdateLayout make sure a container exists for the line, even one off
        // screen, before it is looked up and focused.
        BookmarkList.SelectedIndex = index;
        BookmarkList.ScrollIntoView(BookmarkList.SelectedItem);
        BookmarkList.UpdateLayout();
        (BookmarkList.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem)?.Focus();
    }

    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer sv) return sv;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found is not null) return found;
        }
        return null;
    }
}
