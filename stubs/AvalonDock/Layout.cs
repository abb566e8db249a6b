// Stand-in for AvalonDock's layout model (AvalonDock.Layout): the panes, panels and contents that
// DevInbox's MainWindow.xaml declares and its LayoutInitializer arranges. Only the members the shell uses.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock")]
[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock.Layout")]

namespace AvalonDock.Layout;

/// <summary>An element of the layout tree.</summary>
public interface ILayoutElement
{
    ILayoutContainer? Parent { get; }
}

/// <summary>An element that holds other elements.</summary>
public interface ILayoutContainer : ILayoutElement
{
    IEnumerable<ILayoutElement> ChildElements { get; }
}

/// <summary>Base of every layout element: knows its parent and tells the root when the tree changes.</summary>
public abstract class LayoutElement : ILayoutElement
{
    public ILayoutContainer? Parent { get; internal set; }

    /// <summary>The root this element hangs under, if any.</summary>
    public LayoutRoot? Root => this as LayoutRoot ?? (Parent as LayoutElement)?.Root;
}

/// <summary>A container whose children are kept in an observable list, with their Parent kept in step.</summary>
public abstract class LayoutGroup<T> : LayoutElement, ILayoutContainer where T : LayoutElement
{
    protected LayoutGroup()
    {
        Children.CollectionChanged += OnChildrenChanged;
    }

    public ObservableCollection<T> Children { get; } = [];

    public IEnumerable<ILayoutElement> ChildElements => Children;

    public int IndexOfChild(LayoutElement? element) => element is T child ? Children.IndexOf(child) : -1;

    private void OnChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (var child in e.OldItems?.OfType<T>() ?? [])
        {
            if (child.Parent == this) child.Parent = null;
        }

        foreach (var child in Children)
        {
            if (child.Parent is LayoutGroup<T> other && other != this) other.Children.Remove(child);
            child.Parent = this;
        }

        Root?.RaiseUpdated();
    }
}

/// <summary>The root of the layout: one panel.</summary>
[ContentProperty(nameof(RootPanel))]
public sealed class LayoutRoot : LayoutElement, ILayoutContainer
{
    private LayoutPanel? _rootPanel;

    public LayoutPanel? RootPanel
    {
        get => _rootPanel;
        set
        {
            _rootPanel = value;
            if (value is not null) value.Parent = this;
            RaiseUpdated();
        }
    }

    public IEnumerable<ILayoutElement> ChildElements => _rootPanel is null ? [] : [_rootPanel];

    /// <summary>The content whose tab is selected last.</summary>
    internal LayoutContent? Active { get; set; }

    /// <summary>Raised whenever an element is added, removed or moved anywhere in the tree.</summary>
    public event EventHandler? Updated;

    internal void RaiseUpdated() => Updated?.Invoke(this, EventArgs.Empty);
}

/// <summary>A row or column of panes.</summary>
[ContentProperty(nameof(Children))]
public sealed class LayoutPanel : LayoutGroup<LayoutElement>
{
    public Orientation Orientation { get; set; } = Orientation.Horizontal;
}

/// <summary>A pane of anchorables (tool panels), shown as tabs.</summary>
[ContentProperty(nameof(Children))]
[RuntimeNameProperty(nameof(Name))]
public sealed class LayoutAnchorablePane : LayoutGroup<LayoutAnchorable>
{
    public string? Name { get; set; }

    public GridLength DockWidth { get; set; } = new(1, GridUnitType.Star);
}

/// <summary>The pane of documents, shown as tabs.</summary>
[ContentProperty(nameof(Children))]
public sealed class LayoutDocumentPane : LayoutGroup<LayoutDocument>
{
}

/// <summary>A floating window; this stand-in never floats anything, so nothing is ever inside one.</summary>
public sealed class LayoutFloatingWindow : LayoutElement
{
}

/// <summary>Something shown in a pane: its content object, title and the id the layout file keeps.</summary>
public abstract class LayoutContent : LayoutElement
{
    public object? Content { get; set; }

    public string? ContentId { get; set; }

    public string? Title { get; set; }

    /// <summary>Setting it selects the content's tab.</summary>
    public bool IsActive
    {
        get => Root?.Active == this;
        set
        {
            if (value && Root is { } root)
            {
                root.Active = this;
                root.RaiseUpdated();
            }
        }
    }
}

/// <summary>A tool panel.</summary>
public sealed class LayoutAnchorable : LayoutContent, AvalonDock.Core.ISerializableLayoutAnchorable
{
}

/// <summary>A document.</summary>
public sealed class LayoutDocument : LayoutContent
{
}

/// <summary>Decides where new contents go.</summary>
public interface ILayoutUpdateStrategy
{
    bool BeforeInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableToShow, ILayoutContainer? destinationContainer);

    void AfterInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableShown);

    bool BeforeInsertDocument(LayoutRoot layout, LayoutDocument anchorableToShow, ILayoutContainer? destinationContainer);

    void AfterInsertDocument(LayoutRoot layout, LayoutDocument anchorableShown);
}

/// <summary>Tree walks over the layout.</summary>
public static class LayoutExtensions
{
    /// <summary>Every element below this one, depth first.</summary>
    public static IEnumerable<ILayoutElement> Descendents(this ILayoutContainer container)
    {
        foreach (var child in container.ChildElements)
        {
            yield return child;
            if (child is ILayoutContainer inner)
            {
                foreach (var below in inner.Descendents()) yield return below;
            }
        }
    }

    /// <summary>The nearest ancestor of the given type, or null.</summary>
    public static T? FindParent<T>(this ILayoutElement element) where T : class
    {
        for (var parent = element.Parent; parent is not null; parent = parent.Parent)
        {
            if (parent is T found) return found;
        }

        return null;
    }
}
