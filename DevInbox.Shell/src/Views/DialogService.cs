/*
 * Implements the shell's dialog service on WPF. Dialogs backed by a view model go through
 * ShowModal, questions and errors go through Message, and the file and folder pickers are shown
 * directly. Every path finds its owner through Owner(), which returns the main window only after
 * it has loaded, so a dialog shown before then has no owner.
 */
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Win32;
using System.Windows;

namespace DevInbox.Shell.Views;

/// <summary>
/// Modal dialogs (settings, about) and standard system pickers.
/// </summary>
public sealed class DialogService : IDialogService
{
    public DataSourcePick? PickDataSource(IReadOnlyList<DataSourceChoice> choices)
    {
        var dialog = new DataSourceDialogViewModel(choices);
        // Result is read only when ShowDialog returned true, so a cancelled or closed dialog gives
        // null.
        return ShowModal(new Dialogs.DataSourceDialog(dialog)) ? dialog.Result : null;
    }

    public void BookTime(WorklogDialogViewModel worklogs) => ShowModal(new Dialogs.WorklogDialog(worklogs));

    public void ShowTimeStats(TimeStatsViewModel stats) => ShowModal(new Dialogs.TimeStatsDialog(stats));

    public bool EditSettings(UserSettings settings) =>
        ShowModal(new Dialogs.SettingsDialog(new SettingsDialogViewModel(settings)));

    public FilterTabSettings? EditFilterTab(
        FilterSchema schema, IReadOnlyList<SourceRef> sources, FilterTabSettings tab)
    {
        var dialog = new FilterTabDialogViewModel(schema, sources, tab);
        return ShowModal(new Dialogs.FilterTabDialog(dialog)) ? dialog.Result : null;
    }

    /// <summary>
    /// Only a Yes answer gives true, and any other result counts as a refusal.
    /// </summary>
    public bool Confirm(string message) =>
        Message(message, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public void ShowError(string message) =>
        Message(message, MessageBoxButton.OK, MessageBoxImage.Warning);

    public void ShowAbout() => ShowModal(new Dialogs.AboutDialog());

    public string? PickOpenFile(string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true };
        // ShowDialog returns a nullable bool, so only an explicit true returns the path, and both
        // false and null mean cancel.
        return dialog.ShowDialog(Owner()) == true ? dialog.FileName : null;
    }

    public string? PickSaveFile(string filter, string defaultName)
    {
        var dialog = new SaveFileDialog { Filter = filter, FileName = defaultName, OverwritePrompt = true };
        return dialog.ShowDialog(Owner()) == true ? dialog.FileName : null;
    }

    public string? PickFolder(string? initialFolder)
    {
        // A null starting folder is passed as an empty string.
        var dialog = new OpenFolderDialog { InitialDirectory = initialFolder ?? string.Empty };
        return dialog.ShowDialog(Owner()) == true ? dialog.FolderName : null;
    }

    public static bool ShowModal(Window dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        // Owner = the main window when it exists; then CenterOwner, otherwise it just centres on screen.
        dialog.Owner = Owner();
        dialog.WindowStartupLocation = dialog.Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        // ShowDialog blocks until the window closes. A window closed without setting DialogResult
        // returns null, and that is reported as false.
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// With an owner, the box is modal to the main window. Both branches use the localized app
    /// title and pass No as the default result.
    /// </summary>
    private static MessageBoxResult Message(string text, MessageBoxButton buttons, MessageBoxImage image) =>
        Owner() is { } owner
            ? System.Windows.MessageBox.Show(owner, text, L.T("App_Title"), buttons, image, MessageBoxResult.No)
            : System.Windows.MessageBox.Show(text, L.T("App_Title"), buttons, image, MessageBoxResult.No);

    private static Window? Owner()
    {
        var main = System.Windows.Application.Current?.MainWindow;
        // A main window that exists but has not loaded yet is not used as an owner.
        return main is { IsLoaded: true } ? main : null;
    }
}
