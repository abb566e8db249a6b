/*
 * Edits one folder panel. The constructor copies the panel's name, refresh interval, taskbar flag
 * and watched folders into editable properties and row view models, and nothing is written back to
 * the settings object until Apply runs. Folders enter through AddFolder, whether typed into the
 * Add box or picked with BrowseFolder. AddFolder normalizes the path, rejects duplicates ignoring
 * case, appends a row and then checks on a worker thread whether the directory exists. Apply
 * validates the fields and either returns an error text or rebuilds the panel's folder list.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>Dialog jednoho složkového panelu: název a **seznam** hlídaných složek – každá s cestou, podsložkami a filtrem.</summary>
public sealed partial class FolderPanelDialogViewModel : ObservableObject
{
    private readonly FolderPanelSettings _panel;
    private readonly IDialogService _dialogs;

    public FolderPanelDialogViewModel(FolderPanelSettings panel, IDialogService dialogs, bool isNew)
    {
        ArgumentNullException.ThrowIfNull(panel);
        _panel = panel;
        _dialogs = dialogs;
        IsNew = isNew;
        _name = panel.Name;
        // The interval is held as text in the current culture so the box can hold input that does
        // not parse yet; Apply parses it back with the same culture.
        _refreshMinutes = panel.RefreshMinutes.ToString(CultureInfo.CurrentCulture);
        _flashTaskbar = panel.FlashTaskbar;
        foreach (WatchedFolderSettings folder in panel.Folders)
        {
            Folders.Add(new WatchedFolderRowViewModel(folder.Id, folder.Name, folder.Path)
            {
                IncludeSubfolders = folder.IncludeSubfolders,
                Pattern = folder.Pattern
            });
        }
    }

    public bool IsNew { get; }

    public string Heading => IsNew ? L.T("FolderPanel_TitleNew") : L.T("FolderPanel_TitleEdit");

    public ObservableCollection<WatchedFolderRowViewModel> Folders { get; } = [];

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _refreshMinutes;
    [ObservableProperty] private bool _flashTaskbar;
    [ObservableProperty] private string _error;

    /// <summary>Cesta právě vepsaná do boxu Přidat.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddFolderCommand))]
    private string _newPath = string.Empty;

    [RelayCommand]
    private Task BrowseFolder()
    {
        // The picker opens at the last row's path, or with no start folder when the list is empty.
        string? start = Folders.Count > 0 ? Folders[^1].Path : null;
        string? chosen = _dialogs.PickFolder(start);
        if (chosen is null)
        {
            return Task.CompletedTask;
        }

        NewPath = chosen;
        // Returning the AddFolder task sends a picked folder through the same validation,
        // duplicate test and existence check as a typed path.
        return AddFolder();
    }

    private bool CanAddFolder() => !string.IsNullOrWhiteSpace(NewPath);

    /// <summary>Přidá dolů cestu z boxu Přidat jako další složku s vlastními podsložkami/filtrem, pokud je cesta
    /// platná a není duplicitní.</summary>
    [RelayCommand(CanExecute = nameof(CanAddFolder))]
    private async Task AddFolder()
    {
        Error = null;
        if (!TryNormalize(NewPath, out string path))
        {
            Error = L.T("FolderPanel_InvalidPath");
            return;
        }

        // The new path is already normalized here, so typing "C:\Work\" matches an existing row
        // "c:\work".
        if (Folders.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
        {
            Error = L.T("FolderPanel_Duplicate");
            return;
        }

        string leaf = Path.GetFileName(path);
        // The Id is "d" plus the first 10 hex digits of a new GUID. For a root such as "C:\"
        // GetFileName returns an empty string, so the full path becomes the row name.
        var row = new WatchedFolderRowViewModel("d" + Guid.NewGuid().ToString("N").Substring(0, 10), leaf.Length > 0 ? leaf : path, path);
        Folders.Add(row);
        NewPath = string.Empty;
        // The panel name follows the added folder only while it is blank or still the localized
        // default, so a name the user typed is kept.
        if (string.IsNullOrWhiteSpace(Name) || Name == L.T("FolderPanel_DefaultName"))
        {
            Name = row.Name;
        }

        // The row is already in the list, so its status shows the checking text while the lookup
        // runs.
        await CheckFolder(row);
    }

    [RelayCommand]
    private void RemoveFolder(WatchedFolderRowViewModel? row)
    {
        if (row is not null)
        {
            Folders.Remove(row);
        }
    }

    [RelayCommand]
    private async Task CheckFolder(WatchedFolderRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        row.Status = L.T("FolderPanel_Checking");
        // Directory.Exists runs on the thread pool so a slow network path does not block the UI.
        // It also returns false when the path cannot be accessed, not only when it is missing.
        bool exists = await Task.Run(() => Directory.Exists(row.Path));
        row.Status = exists ? L.T("FolderPanel_CheckOk") : "⚠ " + L.T("FolderPanel_NotFound");
    }

    /// <summary>Zapíše rozdělaná pole do <see cref="_panel"/>. Vrací text chyby, nebo <c>null</c> = panel je uložitelný.</summary>
    public string? Apply()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            return L.T("CalendarPanel_NameRequired");
        }

        if (Folders.Count == 0)
        {
            return L.T("FolderPanel_FolderRequired");
        }

        // The value must parse and be at least 1, so both "0" and "abc" return the error, with 1
        // passed in as the minimum.
        if (!int.TryParse(RefreshMinutes, CultureInfo.CurrentCulture, out int minutes) || minutes < 1)
        {
            return L.F("FeedPanel_RefreshInvalid", 1);
        }

        _panel.Name = Name.Trim();
        _panel.RefreshMinutes = minutes;
        _panel.FlashTaskbar = FlashTaskbar;
        // The folder list is replaced with new settings objects built from the rows, with names
        // and patterns trimmed. Ids are carried over, so existing folders keep their identity.
        _panel.Folders = Folders.Select(f => new WatchedFolderSettings
                       {
                           Id = f.Id,
                           Name = f.Name.Trim(),
                           Path = f.Path,
                           IncludeSubfolders = f.IncludeSubfolders,
                           Pattern = f.Pattern.Trim()
                       })
                       .ToList();
        return null;
    }

    /// <summary>Toleruje uvozovky a koncové lomítko – aby šlo vložit jak z Průzkumníka, tak ručně. Relativní cestu odmítne.</summary>
    internal static bool TryNormalize(string? input, out string path)
    {
        path = string.Empty;
        // A path pasted as "\"C:\Work\\" " ends up as C:\Work\ before the checks below.
        string trimmed = input.Trim().Trim('"').Trim();
        // Relative and drive-relative input such as "Work", "\Work" or "C:Work" fails
        // IsPathFullyQualified and is rejected.
        if (trimmed.Length == 0 || trimmed.IndexOfAny(Path.GetInvalidPathChars()) >= 0
            || !Path.IsPathFullyQualified(trimmed))
        {
            return false;
        }

        try
        {
            // GetFullPath collapses segments, so "C:\A\..\B\" becomes "C:\B". The trailing
            // separator is removed, but a root such as "C:\" keeps it.
            path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed));
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
