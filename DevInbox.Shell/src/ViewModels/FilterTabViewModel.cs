using CommunityToolkit.Mvvm.ComponentModel;
using DevInbox.Core.Filtering;

namespace DevInbox.Shell.ViewModels;

/// <summary>Un onglet de filtre de l’inbox, avec son volume total et ses nouveaux éléments.</summary>
public sealed partial class FilterTabViewModel : ObservableObject
{
    /// <summary>
    /// The name and the filter can be replaced later. Whether the tab is built in is fixed here.
    /// </summary>
    public FilterTabViewModel(string name, FilterDefinition filter, bool isBuiltIn = false)
    {
        _name = name;
        _filter = filter;
        IsBuiltIn = isBuiltIn;
    }

    /// <summary>Onglets fournis par l’application, par opposition aux filtres nommés.</summary>
    public bool IsBuiltIn { get; }

    [ObservableProperty] private string _name;
    /// <summary>
    /// Replacing the filter raises a change notification, so the counts can be worked out again.
    /// </summary>
    [ObservableProperty] private FilterDefinition _filter;

    /// <summary>Volume total de l'onglet : le nombre d'éléments qu'il montre.</summary>
    [ObservableProperty] private int _hitCount;

    /// <summary>Éléments de l'onglet non encore consultés sur cet onglet.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNew))]
    private int _newCount;

    /// <summary>Vrai quand l'onglet a des éléments nouveaux.</summary>
    public bool HasNew => NewCount > 0;
}
