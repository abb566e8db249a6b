using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

public enum TodaySection { Schedule, Due, Arrived }

/// <summary>Window-level services a panel asks for.</summary>
public interface IPanelHost
{
    void OpenItem(PanelViewModel panel, ItemRowViewModel row);
    void OpenInBrowser(PanelViewModel panel, ItemRowViewModel row);
    /// <summary>
    /// Unlike OnCountsChanged, this call carries how many items arrived.
    /// </summary>
    void OnNewItems(PanelViewModel panel, int count);
    void OnCountsChanged(PanelViewModel panel);

    // Edits the panel's own record.
    void EditPanel(PanelViewModel panel);

    // Edits the connection the panel was opened from.
    void EditConnection(PanelViewModel panel);

    void RemovePanel(PanelViewModel panel);

    // One filter tab's rule, edited in a modal.
    FilterTabSettings? EditFilterTab(PanelViewModel panel, FilterTabSettings tab);
    /// <summary>
    /// Editing one tab and saving the panel's tab list are separate calls.
    /// </summary>
    void SaveFilterTabs(PanelViewModel panel);
    bool Confirm(string message);
    void OnItemDeleted(PanelViewModel panel, ItemRowViewModel row);
    HighlightSettings Highlight { get; }

    /// <summary>
    /// BookTime and ShowTimeStats take no panel; time tracking is held at window level.
    /// </summary>
    TimeTracker TimeTracker { get; }
    void BookTime();
    void ShowTimeStats();
}
