using CommunityToolkit.Mvvm.ComponentModel;

namespace DevInbox.Shell.ViewModels;

/// <summary>Ligne de l'onglet « Watched folders » :
/// le nom et le motif sont éditables en direct.</summary>
public sealed partial class WatchedFolderRowViewModel : ObservableObject
{
    public WatchedFolderRowViewModel(string id, string name, string path)
    {
        Id = id;
        _name = name;
        Path = path;
        // The pattern starts empty, never null. The subfolder option starts off.
        _pattern = string.Empty;
    }

    /// <summary>
    /// Id and Path never change for the life of the row.
    /// </summary>
    public string Id { get; }
    public string Path { get; }

    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _includeSubfolders;
    [ObservableProperty] private string _pattern;

    [ObservableProperty] private string? _status;
}
