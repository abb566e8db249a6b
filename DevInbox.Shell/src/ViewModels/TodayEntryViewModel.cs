using CommunityToolkit.Mvvm.ComponentModel;

namespace DevInbox.Shell.ViewModels;

/// <summary>One row of the today view: an item of a panel in one section, with its time and state texts.</summary>
public sealed partial class TodayEntryViewModel(PanelViewModel panel, ItemRowViewModel row, TodaySection section) : ObservableObject
{
    public PanelViewModel Panel { get; } = panel;
    public ItemRowViewModel Row { get; } = row;
    public TodaySection Section { get; } = section;

    /// <summary>Where the item comes from (the panel's name).</summary>
    [ObservableProperty] private string _sourceText = string.Empty;

    /// <summary>When: a time, a time range, "all day", or the due date.</summary>
    [ObservableProperty] private string _timeText = string.Empty;

    /// <summary>The appointment is running now.</summary>
    [ObservableProperty] private bool _isCurrent;

    /// <summary>The appointment is over.</summary>
    [ObservableProperty] private bool _isPast;

    /// <summary>The item was due before today.</summary>
    [ObservableProperty] private bool _isOverdue;
}
