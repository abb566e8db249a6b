/*
 * Edits one calendar panel's settings in a dialog. The constructor copies the panel's values into
 * editable properties and reads each calendar's URL from the credential store. The add and test
 * commands check URLs and, when a tester is given, probe them. Apply runs every check before it
 * writes anything, then saves URLs as credentials, deletes the credentials of removed calendars,
 * and writes the panel fields back.
 */
namespace DevInbox.Shell.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Globalization;

/// <summary>Saisie d'un panel Agenda : plusieurs calendriers.</summary>
public sealed partial class CalendarPanelDialogViewModel : ObservableObject
{
    /// <summary>
    /// Limit on the normalized URL's original string; AddCalendarAsync rejects anything longer.
    /// </summary>
    private const int MaxUrlLength = 1200;

    private readonly DevInbox.Shell.Settings.CalendarPanelSettings _panel;
    private readonly Core.Abstractions.ICalendarTester? _tester;
    private readonly Core.Abstractions.ICredentialStore _credentials;
    /// <summary>
    /// Calendar ids present at load time; Apply compares them with the current rows to find removed
    /// calendars whose stored URLs must be deleted.
    /// </summary>
    private readonly HashSet<string> _originalIds;

    [ObservableProperty] private string _name;
    /// <summary>
    /// When the URL text or IsBusy changes, the Add command re-evaluates CanAddCalendar, so the
    /// button stays disabled while a test runs or the box is blank.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(AddCalendarCommand))] private string _newUrl = string.Empty;
    [ObservableProperty] private string _daysAhead;
    [ObservableProperty] private string _refreshMinutes;
    [ObservableProperty] private bool _flashTaskbar;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(AddCalendarCommand))] private bool _isBusy;
    [ObservableProperty] private string? _error;

    public ObservableCollection<CalendarRowViewModel> Calendars { get; } = [];

    public CalendarPanelDialogViewModel(
        DevInbox.Shell.Settings.CalendarPanelSettings panel, Core.Abstractions.ICalendarTester? tester,
        Core.Abstractions.ICredentialStore credentials, bool isNew)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(credentials);
        _panel = panel;
        _tester = tester;
        _credentials = credentials;
        IsNew = isNew;
        _name = panel.Name;
        // Days and minutes are kept as text so the user can type invalid input; Apply parses them
        // with the same culture.
        _daysAhead = panel.DaysAhead.ToString(CultureInfo.CurrentCulture);
        _refreshMinutes = panel.RefreshMinutes.ToString(CultureInfo.CurrentCulture);
        _flashTaskbar = panel.FlashTaskbar;
        _originalIds = [.. panel.Calendars.Select(static c => c.Id)];

        foreach (var calendar in panel.Calendars)
        {
            // URLs are not kept in the panel settings but under a per-id credential key; a missing
            // one becomes empty, is flagged in the row status, and is later rejected by Apply.
            var url = credentials.GetPassword(Providers.Calendar.CalendarOptions.CredentialKeyFor(calendar.Id))
                      ?? string.Empty;
            Calendars.Add(new CalendarRowViewModel(calendar.Id, calendar.Name, url)
            {
                Status = url.Length == 0 ? Infrastructure.L.T("CalendarPanel_UrlMissing") : null,
            });
        }
    }

    public bool IsNew { get; }
    public string Heading => IsNew
        ? Infrastructure.L.T("CalendarPanel_TitleNew")
        : Infrastructure.L.T("CalendarPanel_TitleEdit");

    // ───────────────────────────── Calendriers ─────────────────────────────

    private bool CanAddCalendar() => !IsBusy && !string.IsNullOrWhiteSpace(NewUrl);

    [RelayCommand(CanExecute = nameof(CanAddCalendar))]
    private async Task AddCalendarAsync()
    {
        // Clears any earlier message so a successful add leaves no stale error behind.
        Error = null;
        if (!Providers.Calendar.CalendarOptions.TryNormalizeUrl(NewUrl, out var url))
        {
            Error = Infrastructure.L.T("CalendarPanel_InvalidUrl");
            return;
        }

        if (url.OriginalString.Length > MaxUrlLength)
        {
            Error = Infrastructure.L.T("CalendarPanel_UrlTooLong");
            return;
        }

        // Compares the normalized URL text, ignoring case, with every existing row, so the same
        // address typed with different casing counts as a duplicate.
        if (Calendars.Any(c => string.Equals(c.Url, url.ToString(), StringComparison.OrdinalIgnoreCase)))
        {
            Error = Infrastructure.L.T("CalendarPanel_Duplicate");
            return;
        }

        // The new id is "c" plus the first 10 hex digits of a GUID, 11 characters in all; the host
        // is the name until a test returns one.
        var row = new CalendarRowViewModel("c" + Guid.NewGuid().ToString("N")[..10], url.Host, url.ToString());
        if (_tester is not null)
        {
            // IsBusy disables the Add command for the duration of the test, and the finally block
            // re-enables it even when the test throws.
            IsBusy = true;
            try
            {
                var result = await _tester.TestAsync(url, CancellationToken.None);
                row.Name = result.Name ?? url.Host;
                row.Status = Infrastructure.L.F("CalendarPanel_TestOk", result.UpcomingCount);
            }
            catch (Exception ex)
            {
                // A failed test still adds the row, with the exception message as a warning
                // status.
                row.Status = "⚠ " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        Calendars.Add(row);
        NewUrl = string.Empty;
        // The first calendar's name replaces the panel name only when that name is blank or still
        // the localized default.
        if (string.IsNullOrWhiteSpace(Name) || Name == Infrastructure.L.T("CalendarPanel_DefaultName"))
        {
            Name = row.Name;
        }
    }

    [RelayCommand]
    private void RemoveCalendar(CalendarRowViewModel? row)
    {
        if (row is not null)
        {
            Calendars.Remove(row);
        }
    }

    [RelayCommand]
    private async Task TestCalendarAsync(CalendarRowViewModel? row)
    {
        // Does nothing when there is no tester or the stored URL no longer normalizes.
        if (row is null || _tester is null
            || !Providers.Calendar.CalendarOptions.TryNormalizeUrl(row.Url, out var url))
        {
            return;
        }

        row.Status = Infrastructure.L.T("CalendarPanel_Testing");
        try
        {
            var result = await _tester.TestAsync(url, CancellationToken.None);
            row.Status = Infrastructure.L.F("CalendarPanel_TestOk", result.UpcomingCount);
        }
        catch (Exception ex)
        {
            row.Status = "⚠ " + ex.Message;
        }
    }

    // ──────────────────────────── Validation / application ─────────────────

    public string? Apply()
    {
        // Checks run in order and the first failure returns its message; nothing is saved until
        // all of them pass.
        if (string.IsNullOrWhiteSpace(Name))
        {
            return Infrastructure.L.T("CalendarPanel_NameRequired");
        }

        if (Calendars.Count == 0)
        {
            return Infrastructure.L.T("CalendarPanel_CalendarRequired");
        }

        if (Calendars.Any(c => c.Url.Length == 0))
        {
            return Infrastructure.L.T("CalendarPanel_UrlMissing");
        }

        // Days must be in the range 1 to 366, so "0" or "400" is rejected.
        if (!int.TryParse(DaysAhead, CultureInfo.CurrentCulture, out var days) || days is < 1 or > 366)
        {
            return Infrastructure.L.T("CalendarPanel_DaysInvalid");
        }

        if (!int.TryParse(RefreshMinutes, CultureInfo.CurrentCulture, out var minutes) || minutes < 1)
        {
            return Infrastructure.L.F("FeedPanel_RefreshInvalid", 1);
        }

        foreach (var calendar in Calendars)
        {
            _credentials.SetPassword(
                Providers.Calendar.CalendarOptions.CredentialKeyFor(calendar.Id), calendar.Name, calendar.Url);
        }

        // Original ids minus current ids: with {a, b} at load and {b, c} now, only a's credential
        // is deleted.
        foreach (var removed in _originalIds.Except(Calendars.Select(static c => c.Id)))
        {
            _credentials.Delete(Providers.Calendar.CalendarOptions.CredentialKeyFor(removed));
        }

        _panel.Name = Name.Trim();
        _panel.DaysAhead = days;
        _panel.RefreshMinutes = minutes;
        _panel.FlashTaskbar = FlashTaskbar;
        // The panel list is rebuilt without URLs, which live only in the credential store.
        _panel.Calendars = [.. Calendars.Select(static c => new DevInbox.Shell.Settings.CalendarSettings
        {
            Id = c.Id, Name = c.Name.Trim(), Host = c.Host,
        })];
        // Null tells the caller the settings were applied.
        return null;
    }
}
