using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DevInbox.Shell.ViewModels;

/// <summary>The chosen data source plus the selected account when the type has a picker.</summary>
public sealed record DataSourcePick(string Key, string? AccountId);

/// <summary>
/// View-model for the data source dialog: one dropdown listing every data source. Selecting a
/// source also populates that type's account dropdown when it has one.
/// </summary>
public sealed partial class DataSourceDialogViewModel : ObservableObject {
    public DataSourceDialogViewModel(IReadOnlyList<DataSourceChoice> choices) {
        ArgumentNullException.ThrowIfNull(choices);
        Choices = new ObservableCollection<DataSourceChoice>(choices);
        // Assigning through the property fires the change hook, which preselects the first
        // account; with no choices, both stay null.
        Selected = choices.FirstOrDefault();
    }

    public ObservableCollection<DataSourceChoice> Choices { get; }

    // The account dropdown is generic: each type brings its own accounts and label (or none).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAccounts), nameof(AccountLabel))]
    public partial DataSourceChoice? Selected { get; set; }

    public bool HasAccounts => Selected?.Accounts.Count > 0;

    public string? AccountLabel => Selected?.AccountLabel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountDescription))]
    public partial DataSourceAccount? SelectedAccount { get; set; }

    public string? AccountDescription => SelectedAccount?.Description;

    /// <summary>
    /// Runs when Selected changes, so switching source always preselects its first account, or null
    /// when it has none.
    /// </summary>
    partial void OnSelectedChanged(DataSourceChoice? value)
        => SelectedAccount = value?.Accounts.FirstOrDefault();

    /// <summary>
    /// AccountId is null whenever the chosen source has no accounts.
    /// </summary>
    public DataSourcePick? Result => Selected is { } choice
        ? new DataSourcePick(choice.Key, HasAccounts ? SelectedAccount?.Id : null)
        : null;
}
