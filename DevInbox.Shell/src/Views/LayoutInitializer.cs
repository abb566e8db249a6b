using AvalonDock.Layout;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Views;

/// <summary>
/// New panels go into the left/right panel column, creating that column when it is missing.
/// Documents open at the front of the document pane. A panel headed for a floating window is
/// left to AvalonDock's default placement.
/// </summary>
public sealed class LayoutInitializer : ILayoutUpdateStrategy
{
    public bool BeforeInsertAnchorable(
        LayoutRoot layout,
        LayoutAnchorable anchorableToShow,
        ILayoutContainer? destinationContainer)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(anchorableToShow);

        // Returning false leaves the placement to AvalonDock.
        if ((destinationContainer?.FindParent<LayoutFloatingWindow>()) is not null)
        {
            return false; // panel lived in a floating window - let it stay there
        }

        var panel = anchorableToShow.Content as PanelViewModel;
        // Feed panels go to the left column. All other content goes to the right, including
        // content that is not a PanelViewModel, because its Kind is then null.
        var targetName = panel?.Kind == DevInbox.Core.Models.ProviderKind.Feed ? "LeftPane" : "RightPane";

        // Columns are found by the names the XAML gives them. A restored or rearranged layout may
        // lack one, so it is recreated.
        var pane = layout.Descendents()
            .OfType<LayoutAnchorablePane>()
            .FirstOrDefault(p => p.Name == targetName);
        if (pane is null)
        {
            pane = new LayoutAnchorablePane { Name = targetName };
            // These widths match the DockWidth values in MainWindow.xaml.
            pane.DockWidth = new System.Windows.GridLength(targetName == "LeftPane" ? 420 : 460);
            if (targetName == "LeftPane")
            {
                // Index 0 puts the left column before the document pane. The right column is
                // appended after it.
                layout.RootPanel!.Children.Insert(0, pane);
            }
            else
            {
                layout.RootPanel!.Children.Add(pane);
            }
        }

        pane.Children.Add(anchorableToShow);
        // Returning true tells AvalonDock the panel is already placed.
        return true;
    }

    public void AfterInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableShown)
    {
    }

    public bool BeforeInsertDocument(
        LayoutRoot layout,
        LayoutDocument anchorableToShow,
        ILayoutContainer? destinationContainer)
    {
        ArgumentNullException.ThrowIfNull(layout);

        var pane = destinationContainer as LayoutDocumentPane
            ?? layout.Descendents().OfType<LayoutDocumentPane>().FirstOrDefault();
        if (pane is null)
        {
            // With no document pane, AvalonDock's default placement applies.
            return false;
        }

        // New documents open as the first tab.
        pane.Children.Insert(0, anchorableToShow);
        return true;
    }

    /// <summary>Moves the document showing <paramref name="content"/> to the front of its pane
    /// and activates it.</summary>
    public static void BringToFront(LayoutRoot layout, object? content)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // Content is matched by reference. If no document shows it, nothing moves and nothing is
        // activated.
        var document = layout.Descendents().OfType<LayoutDocument>().FirstOrDefault(d => d.Content == content);
        var pane = document?.Parent as LayoutDocumentPane;
        if (pane is not null)
        {
            var index = pane.IndexOfChild(document);
            // At index 0 the document is already at the front.
            if (index > 0)
            {
                pane.Children.Move(index, 0);
            }
        }

        if (document is not null)
        {
            document.IsActive = true;
        }
    }

    public void AfterInsertDocument(LayoutRoot layout, LayoutDocument anchorableShown)
    {
    }
}
