using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DevInbox.Shell.ViewModels;

/// <summary>A node in the dashboard's rendered bookmark tree — a folder or a link. Only the
/// bits the dashboard needs: no editing.</summary>
public abstract class BookmarkTreeNode : ObservableObject
{
    protected BookmarkTreeNode(int depth) => Depth = depth;

    /// <summary>Levels below the panel's own. Indentation is code-behind only — XAML has no
    /// pixel-multiply binding, so the margin is computed here rather than bound to an int.</summary>
    public int Depth { get; }

    /// <summary>
    /// Depth 2 gives a left margin of 32 device-independent units.
    /// </summary>
    public Thickness Indent => new(Depth * IndentPerLevel, 0, 0, 0);

    private const double IndentPerLevel = 16;
}
