using DevInbox.Shell.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace DevInbox.Shell.Views;

/// <summary>
/// Picks the container style for the docking layout items: panels (and the today panel) get
/// <see cref="PanelStyle"/>, detail documents get <see cref="DocumentStyle"/>.
/// </summary>
public sealed class LayoutItemStyleSelector : StyleSelector
{
    public Style? PanelStyle { get; set; }

    public Style? DocumentStyle { get; set; }

    /// <summary>
    /// The today panel shares the panel style. Any other item falls back to the base selector.
    /// </summary>
    public override Style? SelectStyle(object? item, DependencyObject container) => item switch
    {
        PanelViewModel or TodayViewModel => PanelStyle,
        DetailViewModel => DocumentStyle,
        _ => base.SelectStyle(item, container),
    };
}
