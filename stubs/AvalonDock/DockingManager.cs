// Stand-in for AvalonDock's DockingManager (namespace AvalonDock): lays the layout out plainly, each
// pane a TabControl in a grid cell, documents in the middle, and keeps it in step with the bound
// AnchorablesSource and DocumentsSource. Only the members DevInbox's shell uses.
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using AvalonDock.Layout;

namespace AvalonDock;

/// <summary>Hosts the layout and its contents; its own Content is the arranged grid.</summary>
[ContentProperty(nameof(Layout))]
public class DockingManager : ContentControl
{
    public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register(
        nameof(Layout), typeof(LayoutRoot), typeof(DockingManager), new PropertyMetadata(null, (d, e) => ((DockingManager)d).OnLayoutChanged((LayoutRoot?)e.OldValue)));

    public static readonly DependencyProperty AnchorablesSourceProperty = DependencyProperty.Register(
        nameof(AnchorablesSource), typeof(IEnumerable), typeof(DockingManager), new PropertyMetadata(null, (d, e) => ((DockingManager)d).OnSourceChanged(e)));

    public static readonly DependencyProperty DocumentsSourceProperty = DependencyProperty.Register(
        nameof(DocumentsSource), typeof(IEnumerable), typeof(DockingManager), new PropertyMetadata(null, (d, e) => ((DockingManager)d).OnSourceChanged(e)));

    public static readonly DependencyProperty ActiveContentProperty = DependencyProperty.Register(
        nameof(ActiveContent), typeof(object), typeof(DockingManager),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((DockingManager)d).SelectActive()));

    public static readonly DependencyProperty LayoutItemContainerStyleSelectorProperty = DependencyProperty.Register(
        nameof(LayoutItemContainerStyleSelector), typeof(StyleSelector), typeof(DockingManager), new PropertyMetadata(null));

    /// <summary>
    /// A theme here only sets Background, whereas AvalonDock merges the theme's resource dictionary
    /// into the manager's resources.
    /// </summary>
    public static readonly DependencyProperty ThemeProperty = DependencyProperty.Register(
        nameof(Theme), typeof(Themes.Theme), typeof(DockingManager), new PropertyMetadata(null, (d, e) => ((DockingManager)d).Background = ((Themes.Theme?)e.NewValue)?.Background));

    private readonly Dictionary<LayoutContent, TabItem> _tabs = [];
    private readonly Dictionary<LayoutElement, TabControl> _panes = [];
    private readonly Dictionary<object, LayoutItem> _items = new(ReferenceEqualityComparer.Instance);
    private bool _selecting;

    public DockingManager()
    {
        Layout = new LayoutRoot { RootPanel = new LayoutPanel() };
    }

    public LayoutRoot Layout
    {
        get => (LayoutRoot)GetValue(LayoutProperty);
        set => SetValue(LayoutProperty, value);
    }

    public ILayoutUpdateStrategy? LayoutUpdateStrategy { get; set; }

    public IEnumerable? AnchorablesSource
    {
        get => (IEnumerable?)GetValue(AnchorablesSourceProperty);
        set => SetValue(AnchorablesSourceProperty, value);
    }

    public IEnumerable? DocumentsSource
    {
        get => (IEnumerable?)GetValue(DocumentsSourceProperty);
        set => SetValue(DocumentsSourceProperty, value);
    }

    public object? ActiveContent
    {
        get => GetValue(ActiveContentProperty);
        set => SetValue(ActiveContentProperty, value);
    }

    public StyleSelector? LayoutItemContainerStyleSelector
    {
        get => (StyleSelector?)GetValue(LayoutItemContainerStyleSelectorProperty);
        set => SetValue(LayoutItemContainerStyleSelectorProperty, value);
    }

    public Themes.Theme? Theme
    {
        get => (Themes.Theme?)GetValue(ThemeProperty);
        set => SetValue(ThemeProperty, value);
    }

    private void OnLayoutChanged(LayoutRoot? old)
    {
        if (old is not null) old.Updated -= OnLayoutUpdated;
        if (Layout is null) return;
        Layout.Updated += OnLayoutUpdated;
        Sync();
        Arrange();
    }

    private void OnLayoutUpdated(object? sender, EventArgs e) => Arrange();

    private void OnSourceChanged(DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is INotifyCollectionChanged oldSource) oldSource.CollectionChanged -= OnSourceCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged newSource) newSource.CollectionChanged += OnSourceCollectionChanged;
        Sync();
    }

    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Sync();

    /// <summary>
    /// Gives every source item a content in the layout (placed by the strategy, else in the first pane of
    /// its kind) and drops the contents whose item left its source.
    /// </summary>
    internal void Sync()
    {
        if (Layout?.RootPanel is null) return;
        var anchorables = AnchorablesSource?.Cast<object>().ToList() ?? [];
        var documents = DocumentsSource?.Cast<object>().ToList() ?? [];
        var contents = Layout.Descendents().OfType<LayoutContent>().ToList();

        foreach (var content in contents)
        {
            var source = content is LayoutDocument ? documents : anchorables;
            if (content.Content is null || !source.Contains(content.Content))
            {
                if (content is LayoutAnchorable anchorable) (content.Parent as LayoutAnchorablePane)?.Children.Remove(anchorable);
                if (content is LayoutDocument document) (content.Parent as LayoutDocumentPane)?.Children.Remove(document);
                if (content.Content is not null) _items.Remove(content.Content);
            }
        }

        foreach (var item in anchorables.Where(i => contents.All(c => !ReferenceEquals(c.Content, i))))
        {
            var anchorable = new LayoutAnchorable { Content = item };
            ApplyItem(anchorable);
            if (LayoutUpdateStrategy?.BeforeInsertAnchorable(Layout, anchorable, null) != true)
            {
                PaneFor<LayoutAnchorablePane>().Children.Add(anchorable);
            }

            LayoutUpdateStrategy?.AfterInsertAnchorable(Layout, anchorable);
        }

        foreach (var item in documents.Where(i => contents.All(c => !ReferenceEquals(c.Content, i))))
        {
            var document = new LayoutDocument { Content = item };
            ApplyItem(document);
            if (LayoutUpdateStrategy?.BeforeInsertDocument(Layout, document, null) != true)
            {
                PaneFor<LayoutDocumentPane>().Children.Add(document);
            }

            LayoutUpdateStrategy?.AfterInsertDocument(Layout, document);
        }
    }

    private T PaneFor<T>() where T : LayoutElement, new()
    {
        if (Layout.Descendents().OfType<T>().FirstOrDefault() is { } pane) return pane;
        var created = new T();
        Layout.RootPanel!.Children.Add(created);
        return created;
    }

    /// <summary>The item the container style is applied to, its DataContext the content object.</summary>
    internal LayoutItem ApplyItem(LayoutContent content)
    {
        if (content.Content is null) return new LayoutItem(content);
        if (_items.TryGetValue(content.Content, out var existing) && existing.Model == content) return existing;
        var item = new LayoutItem(content) { DataContext = content.Content };
        if (LayoutItemContainerStyleSelector?.SelectStyle(content.Content, item) is { } style) item.Style = style;
        _items[content.Content] = item;
        return item;
    }

    /// <summary>
    /// Lays the root panel's children out as grid cells, each pane one TabControl that is kept (with its
    /// selection) across rearrangements while its tabs follow the pane's contents.
    /// </summary>
    private void Arrange()
    {
        if (Layout?.RootPanel is not { } panel) return;
        // Only the root panel's direct children get a grid cell, each as one TabControl with no
        // splitters between cells. Unlike AvalonDock, panes here cannot be resized, dragged,
        // floated or auto-hidden. A nested panel or pane group shows no contents, because its own
        // children are panes rather than contents.
        var grid = new Grid();
        var horizontal = panel.Orientation == Orientation.Horizontal;
        var index = 0;
        foreach (var child in panel.Children)
        {
            var size = child is LayoutAnchorablePane anchorablePane ? anchorablePane.DockWidth : new GridLength(1, GridUnitType.Star);
            if (horizontal) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = size });
            else grid.RowDefinitions.Add(new RowDefinition { Height = size });
            if (!_panes.TryGetValue(child, out var tabs))
            {
                tabs = new TabControl();
                tabs.SelectionChanged += OnTabSelected;
                _panes[child] = tabs;
            }

            (tabs.Parent as Grid)?.Children.Remove(tabs);
            var wanted = (child as ILayoutContainer)?.ChildElements.OfType<LayoutContent>().Select(TabFor).ToList() ?? [];
            foreach (var stale in tabs.Items.OfType<TabItem>().Except(wanted).ToList()) tabs.Items.Remove(stale);
            for (var i = 0; i < wanted.Count; i++)
            {
                if (tabs.Items.IndexOf(wanted[i]) == i) continue;
                (wanted[i].Parent as TabControl)?.Items.Remove(wanted[i]);
                tabs.Items.Insert(i, wanted[i]);
            }

            Grid.SetColumn(tabs, horizontal ? index : 0);
            Grid.SetRow(tabs, horizontal ? 0 : index);
            grid.Children.Add(tabs);
            index++;
        }

        foreach (var gone in _panes.Keys.Where(p => !panel.Children.Contains(p)).ToList()) _panes.Remove(gone);
        foreach (var gone in _tabs.Keys.Where(c => c.Root != Layout).ToList()) _tabs.Remove(gone);
        Content = grid;
        SelectActive();
    }

    private TabItem TabFor(LayoutContent content)
    {
        if (_tabs.TryGetValue(content, out var tab)) return tab;
        var item = ApplyItem(content);
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(LayoutItem.Title)) { Source = item });
        var close = new Button { Content = "×", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(4, 0, 4, 0), BorderThickness = new Thickness(0), Background = null };
        close.Click += (_, _) =>
        {
            if (content is LayoutDocument && item.CloseCommand is { } command) command.Execute(null);
            else item.SetCurrentValue(LayoutItem.IsVisibleProperty, false); // keeps the two-way binding to the panel
        };
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(title);
        header.Children.Add(close);
        tab = new TabItem { Header = header, Content = new ContentPresenter { Content = content.Content }, Tag = content };
        tab.SetBinding(VisibilityProperty, new Binding(nameof(LayoutItem.IsVisible)) { Source = item, Converter = new BooleanToVisibilityConverter() });
        // A hidden tab's content would stay on show while it is selected: its pane moves to the first tab still shown.
        tab.IsVisibleChanged += (_, _) =>
        {
            if (tab.Visibility != Visibility.Visible && tab.IsSelected && tab.Parent is TabControl tabs)
            {
                tabs.SelectedItem = tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Visibility == Visibility.Visible);
            }
        };
        _tabs[content] = tab;
        return tab;
    }

    private void OnTabSelected(object sender, SelectionChangedEventArgs e)
    {
        // Only a user's choice moves the active content; a TabControl selecting its first tab on its own does not.
        var tabs = (TabControl)sender;
        if (_selecting || e.OriginalSource != sender || !(tabs.IsKeyboardFocusWithin || Mouse.LeftButton == MouseButtonState.Pressed)
            || tabs.SelectedItem is not TabItem { Tag: LayoutContent content }) return;
        Layout.Active = content;
        ActiveContent = content.Content;
    }

    private void SelectActive()
    {
        var content = _tabs.Keys.FirstOrDefault(c => ReferenceEquals(c.Content, ActiveContent)) ?? Layout.Active;
        if (content is null || !_tabs.TryGetValue(content, out var tab)) return;
        _selecting = true;
        try
        {
            Layout.Active = content;
            tab.IsSelected = true;
        }
        finally
        {
            _selecting = false;
        }
    }
}

/// <summary>
/// The element a layout item container style is applied to: its DataContext is the content object, and
/// the style's setters give the content its title, id, visibility and close command.
/// </summary>
public class LayoutItem : FrameworkElement
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(LayoutItem), new PropertyMetadata(null, (d, e) => ((LayoutItem)d).Model.Title = (string?)e.NewValue));

    public static readonly DependencyProperty ContentIdProperty = DependencyProperty.Register(
        nameof(ContentId), typeof(string), typeof(LayoutItem), new PropertyMetadata(null, (d, e) => ((LayoutItem)d).Model.ContentId = (string?)e.NewValue));

    public static new readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register(
        nameof(IsVisible), typeof(bool), typeof(LayoutItem), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty CloseCommandProperty = DependencyProperty.Register(
        nameof(CloseCommand), typeof(ICommand), typeof(LayoutItem), new PropertyMetadata(null));

    /// <summary>
    /// In AvalonDock, LayoutItem is abstract, with separate anchorable and document item classes
    /// for the style selector. Here one concrete class serves both kinds.
    /// </summary>
    public LayoutItem(LayoutContent model) => Model = model;

    public LayoutItem() : this(new LayoutAnchorable())
    {
    }

    public LayoutContent Model { get; }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? ContentId
    {
        get => (string?)GetValue(ContentIdProperty);
        set => SetValue(ContentIdProperty, value);
    }

    public new bool IsVisible
    {
        get => (bool)GetValue(IsVisibleProperty);
        set => SetValue(IsVisibleProperty, value);
    }

    public ICommand? CloseCommand
    {
        get => (ICommand?)GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }
}
