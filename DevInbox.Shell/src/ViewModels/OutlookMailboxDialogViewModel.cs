/*
 * Edits one Outlook mailbox settings object through bindable properties that the constructor
 * copies from it, with each saved folder shown as a checked row. Load lists the mailboxes and then
 * the folders, LoadFolders refreshes only the folder rows, and Test probes the checked folders;
 * each of these runs its Outlook work through RunAsync, which holds IsBusy and reports progress or
 * errors in Status. Apply validates the input and writes it back. With no connection, Load and
 * Test only report demo status and LoadFolders does nothing.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Providers.Outlook;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

public sealed partial class OutlookFolderRowViewModel : ObservableObject
{
    public OutlookFolderRowViewModel(string path, string displayPath)
    {
        Path = path;
        DisplayPath = displayPath;
    }

    public string Path { get; }
    public string DisplayPath { get; }

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private string? _note;
}

public sealed partial class OutlookMailboxDialogViewModel : ObservableObject
{
    private readonly OutlookSettings _settings;
    private readonly IOutlookConnection? _outlook;
    /// <summary>
    /// Name of the mailbox flagged IsDefault in the last Load, or null before any Load;
    /// EffectiveMailbox compares against it.
    /// </summary>
    private string? _defaultMailbox;
    /// <summary>
    /// True while Load refills Mailboxes and sets Mailbox, so OnMailboxChanged does not start its
    /// own folder load; Load loads the folders itself once the flag is cleared.
    /// </summary>
    private bool _loading;

    public OutlookMailboxDialogViewModel(
        OutlookSettings settings,
        IOutlookConnection? outlook,
        bool isNew)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        _outlook = outlook;
        IsNew = isNew;

        _displayName = settings.Name ?? string.Empty;
        _mailbox = settings.Mailbox;
        _pollingSeconds = settings.PollingSeconds.ToString(CultureInfo.InvariantCulture);
        _threadView = settings.ThreadView;
        _startOutlook = settings.StartOutlook;
        _flashTaskbar = settings.FlashTaskbar;
        // The row path is normalized, while the display name is built from the saved path as
        // stored.
        foreach (string path in settings.Folders)
            Folders.Add(new OutlookFolderRowViewModel(OutlookFolders.Normalize(path),
                OutlookProvider.FolderDisplayName(path)) { IsChecked = true });
    }

    public ObservableCollection<string> Mailboxes { get; } = new();
    public ObservableCollection<OutlookFolderRowViewModel> Folders { get; } = new();
    public bool IsNew { get; }
    public string Heading => IsNew ? L.T("Outlook_TitleNew") : L.T("Outlook_TitleEdit");

    /// <summary>
    /// The default mailbox is passed and saved as an empty string: with default "Work", a typed "
    /// work " yields "", while "Team" yields "Team".
    /// </summary>
    internal string EffectiveMailbox =>
        _defaultMailbox is not null && string.Equals(Mailbox.Trim(), _defaultMailbox,
            StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : Mailbox.Trim();

    [ObservableProperty] private string _displayName;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadCommand), nameof(TestCommand))]
    private bool _isBusy;

    [ObservableProperty] private string? _status;

    private bool CanUseOutlook() => !IsBusy;

    [ObservableProperty]
    private string _mailbox;

    /// <summary>
    /// Only a value matching a listed mailbox, ignoring case, reloads the folders, and only when
    /// the command can run; free text typed in does not.
    /// </summary>
    partial void OnMailboxChanged(string value)
    {
        if (!_loading && Mailboxes.Contains(value, StringComparer.OrdinalIgnoreCase)
            && LoadFoldersCommand.CanExecute(null))
            LoadFoldersCommand.Execute(null);
    }

    [ObservableProperty] private string _pollingSeconds;
    [ObservableProperty] private bool _threadView;
    [ObservableProperty] private bool _startOutlook;
    [ObservableProperty] private bool _flashTaskbar;

    [RelayCommand(CanExecute = nameof(CanUseOutlook))]
    private async Task Load()
    {
        if (_outlook is null) { Status = L.T("Outlook_Demo"); return; }
        await RunAsync(async () =>
        {
            var mailboxes = await _outlook.ListMailboxesAsync(StartOutlook);
            _loading = true;
            try
            {
                string current = Mailbox;
                Mailboxes.Clear();
                foreach (var mailbox in mailboxes) Mailboxes.Add(mailbox.Name);
                _defaultMailbox = mailboxes.FirstOrDefault(m => m.IsDefault)?.Name;
                // A mailbox the user already entered is kept; otherwise the default is chosen, or
                // empty if none is flagged.
                Mailbox = !string.IsNullOrWhiteSpace(current) ? current : _defaultMailbox ?? string.Empty;
            }
            finally { _loading = false; }
            await LoadFoldersCoreAsync();
        });
    }

    [RelayCommand(CanExecute = nameof(CanUseOutlook))]
    private Task LoadFolders()
    {
        if (_outlook is null) return Task.CompletedTask;
        return RunAsync(LoadFoldersCoreAsync);
    }

    private async Task LoadFoldersCoreAsync()
    {
        // The null-forgiving operator holds because both callers return early when there is no
        // connection.
        var found = await _outlook!.ListFoldersAsync(EffectiveMailbox, StartOutlook);
        // Collects the checked paths ignoring case; if none of them is among the found folders,
        // INBOX is added so that something stays checked.
        var wanted = CheckedFolders().ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool inboxChecked = wanted.Contains("INBOX");
        if (!found.Any(f => wanted.Contains(f.Path)))
            wanted.Add("INBOX");
        Folders.Clear();
        foreach (var folder in found)
            Folders.Add(new OutlookFolderRowViewModel(folder.Path, folder.DisplayPath)
                { IsChecked = wanted.Remove(folder.Path) });
        // The INBOX fallback is listed as missing only when nothing at all was found; an INBOX the
        // user checked is kept like any other checked folder.
        foreach (var missing in wanted.Where(w => inboxChecked || !string.Equals(w, "INBOX",
                     StringComparison.OrdinalIgnoreCase) || found.Count == 0))
            Folders.Add(new OutlookFolderRowViewModel(missing, missing)
                { IsChecked = true, Note = L.T("Outlook_FolderMissing") });
        Status = L.F("Outlook_Loaded", found.Count);
    }

    [RelayCommand(CanExecute = nameof(CanUseOutlook))]
    private Task Test()
    {
        // Test needs at least one checked folder; with none, or with no connection, it only sets
        // Status.
        List<string> folders = CheckedFolders();
        if (_outlook is null || folders.Count == 0)
        {
            Status = _outlook is null ? L.T("Outlook_Demo") : L.T("Outlook_FolderRequired");
            return Task.CompletedTask;
        }
        return RunAsync(async () =>
        {
            var checks = await _outlook.TestAsync(EffectiveMailbox, folders, StartOutlook);
            // Each result names the folder by its row's display path and shows either its item
            // count or its error.
            string details = string.Join(", ", checks.Select(c => c.Error is null
                ? L.F("Outlook_TestFolderOk", Display(c.Folder), c.ItemCount)
                : L.F("Mail_TestFolderFailed", Display(c.Folder), c.Error)));
            Status = (checks.All(c => c.Error is null)
                ? L.T("Outlook_TestOk") : L.T("Outlook_TestPartial"))
                + " " + details;
        });
    }

    /// <summary>
    /// Returns null on success or a localized error message; settings are written only after every
    /// check passes.
    /// </summary>
    public string? Apply()
    {
        // Polling must parse as an invariant-culture integer of at least 15 seconds.
        if (!int.TryParse(PollingSeconds, CultureInfo.InvariantCulture, out int seconds)
            || seconds < 15)
            return L.T("Mail_PollingInvalid");
        List<string> folders = CheckedFolders();
        if (folders.Count == 0) return L.T("Outlook_FolderRequired");
        _settings.Name = string.IsNullOrWhiteSpace(DisplayName) ? null : DisplayName.Trim();
        _settings.Mailbox = EffectiveMailbox;
        _settings.Folders = folders.ToList();
        _settings.PollingSeconds = seconds;
        _settings.ThreadView = ThreadView;
        _settings.StartOutlook = StartOutlook;
        _settings.FlashTaskbar = FlashTaskbar;
        return null;
    }

    /// <summary>
    /// Duplicates are dropped ignoring case, so checked rows "Inbox" and "INBOX" give a single
    /// path.
    /// </summary>
    private List<string> CheckedFolders() => Folders
        .Where(f => f.IsChecked)
        .Select(f => f.Path)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Falls back to the raw path when no row has a matching path.
    /// </summary>
    private string Display(string path) =>
        Folders.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))?.DisplayPath
        ?? path;

    /// <summary>
    /// Any exception from the work is turned into a status message; the finally block resets
    /// IsBusy, so the commands become usable again even after a failure.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        IsBusy = true;
        Status = L.T("Outlook_Loading");
        try { await work(); }
        catch (Exception ex) { Status = L.F("Mail_TestFailed", ex.Message); }
        finally { IsBusy = false; }
    }
}
