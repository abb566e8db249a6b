/*
 * View models for a feed panel settings dialog and for expandable feed entries. The dialog view
 * model copies a panel's settings into editable properties and row objects when it is built.
 * AddFeed normalises the typed URL and, when an IFeedDiscovery is present, offers zero, one or
 * several discovered feeds; several go to Candidates until AddCandidate picks one. AddRow is the
 * shared path that rejects duplicates and may rename the panel. Nothing is written back to the
 * panel until Apply passes validation.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>A label/value pair shown in a detail view.</summary>
public sealed record FieldViewModel(string Label, string Value);

/// <summary>Feed text display: one expandable entry per feed item.</summary>
public sealed partial class ThreadEntryViewModel(ItemDetail detail) : ObservableObject
{
    [ObservableProperty] private bool _isExpanded;

    /// <summary>
    /// Uses the envelope sender when there is one and the item author otherwise, followed by the
    /// timestamp in local time in the current culture's "g" (short date and short time) format.
    /// </summary>
    public string Header => $"{detail.Envelope?.From ?? detail.Item.Author} – {detail.Item.Timestamp.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)}";

    /// <summary>The entry as plain text — the entry body may be HTML.</summary>
    public string Text => detail.TextBody ?? HtmlText.ToPlainText(detail.HtmlBody);
}

/// <summary>Editable row of a feed panel's feed list.</summary>
public sealed partial class FeedRowViewModel(string name, string url) : ObservableObject
{
    [ObservableProperty] private string _name = name;

    /// <summary>
    /// IsInsecure is computed from Url, so each Url change also raises its change notification.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsInsecure))]
    [ObservableProperty] private string _url = url;

    /// <summary>Set once the feed was tested (item count) or failed; not persisted.</summary>
    [ObservableProperty] private string? _status;

    /// <summary>Plain HTTP feed.</summary>
    public bool IsInsecure => Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The feed panel dialog: edit name, feed URLs, refresh and display settings.
/// Feed URLs typed in are discovered and tested by the <see cref="IFeedDiscovery"/>.
/// </summary>
public sealed partial class FeedPanelDialogViewModel : ObservableObject
{
    /// <summary>
    /// Apply writes into this panel object; the constructor only reads from it.
    /// </summary>
    private readonly Settings.FeedPanelSettings _panel;
    private readonly IFeedDiscovery? _discovery;
    /// <summary>
    /// The lowest refresh interval Apply accepts; it is also shown in the refresh error text.
    /// </summary>
    private readonly int _minRefresh;

    /// <summary>List edited in place; committed to the settings panel by <see cref="Apply"/>.</summary>
    public ObservableCollection<FeedRowViewModel> Feeds { get; } = new();

    /// <summary>Feeds offered by discovery, waiting for the user's choice.</summary>
    public ObservableCollection<DiscoveredFeed> Candidates { get; } = new();

    /// <summary>
    /// Raising CanExecuteChanged on every keystroke lets the add button turn on as soon as
    /// non-blank text is typed.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddFeedCommand))] private string _newUrl = string.Empty;
    [ObservableProperty] private string _name;
    /// <summary>
    /// Refresh and item counts are kept as strings so any text can be typed; Apply parses them with
    /// the current culture.
    /// </summary>
    [ObservableProperty] private string _refreshMinutes;
    [ObservableProperty] private string _maxItems;
    [ObservableProperty] private bool _flashTaskbar;

    /// <summary>
    /// The three radio-style properties are derived from Display, so they must be notified
    /// together.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsFeedText), nameof(IsArticle), nameof(IsWebPage))]
    [ObservableProperty] private FeedDisplay _display;

    [ObservableProperty] private bool _notifications;
    /// <summary>
    /// While busy, AddFeed cannot run, so discovery requests never overlap.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddFeedCommand))] private bool _isBusy;

    [ObservableProperty] private string? _message;

    [ObservableProperty] private string? _error;

    /// <summary>
    /// The constructor assigns backing fields directly, so no change notifications fire during
    /// setup. The feed rows are new objects, so editing them leaves panel.Feeds unchanged until
    /// Apply.
    /// </summary>
    public FeedPanelDialogViewModel(Settings.FeedPanelSettings panel, IFeedDiscovery? discovery, int minRefreshMinutes, bool isNew)
    {
        ArgumentNullException.ThrowIfNull(panel);
        _panel = panel;
        _discovery = discovery;
        _minRefresh = minRefreshMinutes;
        IsNew = isNew;
        _name = panel.Name;
        _refreshMinutes = panel.RefreshMinutes.ToString(CultureInfo.CurrentCulture);
        _maxItems = panel.MaxItems.ToString(CultureInfo.CurrentCulture);
        _flashTaskbar = panel.FlashTaskbar;
        _notifications = panel.Notifications;
        _display = panel.Display;
        foreach (FeedSettings feed in panel.Feeds)
        {
            Feeds.Add(new FeedRowViewModel(feed.Name, feed.Url));
        }
    }

    /// <summary>A panel being added rather than edited.</summary>
    public bool IsNew { get; }
    public string Heading => IsNew ? L.T("FeedPanel_TitleNew") : L.T("FeedPanel_TitleEdit");

    /// <summary>The three display modes as one group — exactly one is on.</summary>
    public bool IsFeedText { get => Display == FeedDisplay.FeedText; set { if (value) Display = FeedDisplay.FeedText; } }
    /// <summary>
    /// The setters ignore false, so clearing one option never leaves Display unset; only the newly
    /// chosen option changes it.
    /// </summary>
    public bool IsArticle { get => Display == FeedDisplay.Article; set { if (value) Display = FeedDisplay.Article; } }
    public bool IsWebPage { get => Display == FeedDisplay.WebPage; set { if (value) Display = FeedDisplay.WebPage; } }

    /// <summary>True when feed discovery is available.</summary>
    public bool CanDiscover => _discovery is not null;

    private bool CanAddFeed() => !IsBusy && !string.IsNullOrWhiteSpace(NewUrl);

    [RelayCommand(CanExecute = nameof(CanAddFeed))]
    private async Task AddFeed()
    {
        // Clears the result of the previous attempt before starting a new one.
        Error = null;
        Message = null;
        Candidates.Clear();
        string typed = NewUrl.Trim();
        if (!typed.Contains("://", StringComparison.Ordinal))
        {
            typed = "https://" + typed;
        }
        if (!Uri.TryCreate(typed, UriKind.Absolute, out Uri? url)
            || url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps)
        {
            Error = L.T("FeedPanel_InvalidUrl");
            return;
        }
        // Without discovery, the URL is added as typed, with its host as the title.
        if (_discovery is null) { AddRow(url.Host, url); return; }
        IsBusy = true;
        try
        {
            var found = await _discovery.DiscoverAsync(url, CancellationToken.None);
            // No result shows an error, one result is added at once, and several wait in
            // Candidates for the user's choice.
            switch (found.Count)
            {
                case 0:
                    Error = L.T("FeedPanel_NoFeedFound");
                    break;
                case 1:
                    AddRow(found[0].Title, found[0].Url);
                    break;
                default:
                    foreach (DiscoveredFeed feed in found)
                    {
                        Candidates.Add(feed);
                    }
                    Message = L.T("FeedPanel_PickFeed");
                    break;
            }
        }
        catch (Exception ex)
        {
            // A discovery failure is shown as an error message, and the finally block clears
            // IsBusy in every case.
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void AddCandidate(DiscoveredFeed? feed)
    {
        if (feed is null)
        {
            return;
        }
        AddRow(feed.Title, feed.Url);
        // Candidates are cleared even if AddRow refused the feed as a duplicate.
        Candidates.Clear();
        Message = null;
    }

    private void AddRow(string title, Uri url)
    {
        // The comparison is made against Uri.ToString() and ignores case, so a row URL edited by
        // hand is compared exactly as typed.
        if (Feeds.Any(f => string.Equals(f.Url, url.ToString(), StringComparison.OrdinalIgnoreCase)))
        {
            Error = L.T("FeedPanel_Duplicate");
            return;
        }
        Feeds.Add(new FeedRowViewModel(title, url.ToString()));
        NewUrl = string.Empty;
        // The panel takes the feed's title only while its name is blank or still the localized
        // default, so a name chosen by the user is kept.
        if (string.IsNullOrWhiteSpace(Name) || Name == L.T("FeedPanel_DefaultName"))
        {
            Name = title;
        }
    }

    [RelayCommand]
    private void RemoveFeed(FeedRowViewModel? row)
    {
        if (row is not null)
        {
            Feeds.Remove(row);
        }
    }

    [RelayCommand]
    private async Task TestFeed(FeedRowViewModel? row)
    {
        // Does nothing when discovery is unavailable or the row URL is not absolute.
        if (row is null || _discovery is null || !Uri.TryCreate(row.Url, UriKind.Absolute, out Uri? url))
        {
            return;
        }
        row.Status = L.T("FeedPanel_Testing");
        try
        {
            FeedTestResult result = await _discovery.TestAsync(url, CancellationToken.None);
            // The result line shows the feed title and its item count.
            row.Status = L.F("FeedPanel_TestOk", result.Title, result.ItemCount);
        }
        catch (Exception ex)
        {
            // Test failures appear on the row itself and never set the dialog's Error.
            row.Status = "⚠ " + ex.Message;
        }
    }

    /// <summary>Validates and copies the entered values into the settings panel.</summary>
    /// <returns>An error message, or <see langword="null"/> when saved.</returns>
    public string? Apply()
    {
        // The checks run in order, and the first failure is returned without changing the panel.
        if (string.IsNullOrWhiteSpace(Name))
        {
            return L.T("FeedPanel_NameRequired");
        }
        if (Feeds.Count == 0)
        {
            return L.T("FeedPanel_FeedRequired");
        }
        // With a minimum of 5, an entry of "4" or "abc" fails and the message includes 5.
        if (!int.TryParse(RefreshMinutes, CultureInfo.CurrentCulture, out int refresh) || refresh < _minRefresh)
        {
            return L.F("FeedPanel_RefreshInvalid", _minRefresh);
        }
        // The item count must be between 10 and 5000 inclusive, so 9 and 5001 are both rejected.
        if (!int.TryParse(MaxItems, CultureInfo.CurrentCulture, out int max) || max is < 10 or > 5000)
        {
            return L.T("FeedPanel_MaxItemsInvalid");
        }
        _panel.Name = Name.Trim();
        _panel.RefreshMinutes = refresh;
        _panel.MaxItems = max;
        _panel.FlashTaskbar = FlashTaskbar;
        _panel.Notifications = Notifications;
        _panel.Display = Display;
        // Replaces the feed list with a new one built from trimmed names and URLs; the Status of
        // each row is not saved.
        _panel.Feeds = Feeds.Select(f => new FeedSettings { Name = f.Name.Trim(), Url = f.Url.Trim() }).ToList();
        return null;
    }
}
