/*
 * Opens the folder-panel dialog modally for a panel settings object and reports whether the user
 * accepted it.
 */
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using DevInbox.Shell.Views;
using DevInbox.Shell.Views.Dialogs;

namespace DevInbox.Shell.Modules;

/// <summary>Zeigt den Dialog zum Bearbeiten eines Ordner-Panels.</summary>
internal sealed class FolderDialogs(IDialogService dialogs) : IFolderDialogs
{
    private readonly IDialogService _dialogs = dialogs;

    /// <summary>
    /// The dialog service goes on to the view model, and the result comes straight from ShowModal.
    /// </summary>
    public bool EditPanel(FolderPanelSettings panel, bool isNew) =>
        DialogService.ShowModal(new FolderPanelDialog(new FolderPanelDialogViewModel(panel, _dialogs, isNew)));
}
