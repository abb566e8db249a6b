/*
 * Collects the shell's dialogs: picking a data source, booking time and showing time stats,
 * editing settings and filter tabs, confirmations, errors, the about box, and file and folder
 * pickers.
 */
namespace DevInbox.Shell.ViewModels;

public interface IDialogService
{
    DataSourcePick? PickDataSource(IReadOnlyList<DataSourceChoice> choices);
    void BookTime(WorklogDialogViewModel worklogs);
    void ShowTimeStats(TimeStatsViewModel stats);
    bool EditSettings(DevInbox.Shell.Settings.UserSettings settings);
    /// <summary>
    /// Returns null when the dialog is cancelled, like IPanelHost.EditFilterTab.
    /// </summary>
    DevInbox.Shell.Settings.FilterTabSettings? EditFilterTab(DevInbox.Core.Filtering.FilterSchema schema, IReadOnlyList<DevInbox.Core.Models.SourceRef> sources, DevInbox.Shell.Settings.FilterTabSettings tab);
    bool Confirm(string message);
    void ShowError(string message);
    void ShowAbout();
    /// <summary>
    /// Each picker returns a nullable path, so callers must handle a null result.
    /// </summary>
    string? PickOpenFile(string filter);
    string? PickSaveFile(string filter, string defaultName);
    string? PickFolder(string? initialFolder);
}
