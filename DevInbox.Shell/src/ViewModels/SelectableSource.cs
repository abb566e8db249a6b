using CommunityToolkit.Mvvm.ComponentModel;
using DevInbox.Core.Models;

namespace DevInbox.Shell.ViewModels;

/// <summary>
/// A source reference with a selection flag. <see cref="IsSelected"/> holds the
/// selection, <see cref="Source"/> the wrapped source.
/// </summary>
public sealed partial class SelectableSource : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>Wraps a source with its initial selection state.</summary>
    public SelectableSource(SourceRef source, bool isSelected)
    {
        IsSelected = isSelected;
        Source = source;
    }

    /// <summary>
    /// Fixed for the wrapper's lifetime; only IsSelected changes and raises notifications.
    /// </summary>
    public SourceRef Source { get; }
}
