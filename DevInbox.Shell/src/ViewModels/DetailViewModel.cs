/*
 * Loads one work item's detail from the panel's provider and turns it into observable fields,
 * attachments, thread entries, and both plain and HTML bodies. LoadAsync fetches the feed detail
 * first and then, if the panel is configured for articles, switches to the article text. The feed
 * and article details are cached separately, so the switch commands can move between them.
 * ShowingWebPage, ShowingArticle and AllowRemoteImages drive the derived Can* and HasRemoteContent
 * flags, which are notified through attributes or explicit calls. Opened attachments become
 * temporary files that are deleted on Dispose.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using Microsoft.Extensions.Logging;

namespace DevInbox.Shell.ViewModels;

/// <summary>
/// Detail panel for one item: header reference,
/// properties, sandboxed content, attachments, close.
/// </summary>
public sealed partial class DetailViewModel : ObservableObject, IDisposable
{
    private readonly IDetailHost _host;
    private readonly IBrowserLauncher _browser;
    private readonly TempFileManager _temp;
    private readonly ILogger _logger;
    /// <summary>
    /// Paths written by OpenAttachment, handed to the temp manager for deletion in Dispose.
    /// </summary>
    private readonly List<string> _tempFiles = [];

    public DetailViewModel(
        PanelViewModel panel,
        ItemRowViewModel row,
        IDetailHost host,
        IBrowserLauncher browser,
        TempFileManager temp,
        ILogger logger)
    {
        // Only panel and row are null-checked, because ContentId, Title and the derived flags read
        // through them; the services are stored as given.
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(row);
        Panel = panel;
        Row = row;
        _host = host;
        _browser = browser;
        _temp = temp;
        _logger = logger;
    }

    public PanelViewModel Panel { get; }

    public ItemRowViewModel Row { get; }

    public WorkItem Item => Row.Item;

    /// <summary>Identifier for layout persistence.</summary>
    public string ContentId => "detail:" + Panel.Id + ":" + Item.Id;

    /// <summary>Tab title with a hard limit — AvalonDock would otherwise size the tab to the full string.</summary>
    public string Title => Item.Title.Length <= 32 ? Item.Title : Item.Title[..32] + "…";

    /// <summary>Full title for the tooltip.</summary>
    public string FullTitle => Item.Title;

    public ProviderKind Kind => Panel.Kind;

    public ObservableCollection<FieldViewModel> Fields { get; } = new();

    public ObservableCollection<AttachmentInfo> Attachments { get; } = new();

    public ObservableCollection<ThreadEntryViewModel> Thread { get; } = new();

    /// <summary>
    /// Offered when the provider implements either interface, but the action itself always goes
    /// through the panel.
    /// </summary>
    public bool CanMarkUnread =>
        Panel.Provider is IReadStateSource or IMessageSource;

    public bool CanOpenInBrowser => Item.Url != null;

    public bool CanOpenFile => Panel.Provider is ILocalFileSource;

    /// <summary>Remote content present, but not loaded yet.</summary>
    public bool HasRemoteContent => (Detail?.HasRemoteContent ?? false) && !AllowRemoteImages && !ShowingWebPage;

    /// <summary>The provider can deliver the feed's full article text.</summary>
    public bool CanShowArticle => Panel.Provider is IArticleSource && Item.Url != null;

    /// <summary>Switching to the article text is offered (hidden text, or open web page).</summary>
    public bool CanSwitchToArticle => CanShowArticle && (ShowingWebPage || !ShowingArticle);

    /// <summary>Switching back to the normalized feed text is offered.</summary>
    public bool CanSwitchToFeedText => ShowingWebPage || ShowingArticle;

    /// <summary>The panel's web page can be embedded in the detail.</summary>
    public bool CanShowWebPage
    {
        get
        {
            // Only feed panels embed pages, and only when the URL parses as an absolute http or
            // https URI; a relative path or a file: URI gives false.
            if (Panel.Kind != ProviderKind.Feed)
            {
                return false;
            }
            return Uri.TryCreate(Item.Url, UriKind.Absolute, out var url)
                && (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp);
        }
    }

    /// <summary>The item is not being shown as a web page yet.</summary>
    public bool CanSwitchToWebPage => CanShowWebPage && !ShowingWebPage;

    /// <summary>URL of the open web page.</summary>
    public string? WebPageUrl => ShowingWebPage ? Item.Url : null;

    public async Task LoadAsync()
    {
        var display = Panel.Definition.FeedDisplay;
        // Set before the fetch so the view can open in web mode at once; it stays false when
        // WebPage is configured but the URL cannot be embedded.
        ShowingWebPage = display == FeedDisplay.WebPage && CanShowWebPage;
        IsLoading = true;
        Error = null;
        try
        {
            // Kept so ShowFeedText can restore the feed text after a switch to the article.
            _feedDetail = await Panel.Provider.GetDetailAsync(Item);
            Show(_feedDetail);
        }
        catch (Exception ex)
        {
            // The user sees the exception message through Error, while the log records only the
            // exception type.
            Error = L.F("Detail_LoadFailed", ex.Message);
            _logger.LogWarning("Loading detail failed in panel {PanelId}: {Error}", Panel.Id, ex.GetType().Name);
        }
        finally
        {
            IsLoading = false;
        }

        // The configured presentation is also the panel's default
        if (CanShowArticle && display == FeedDisplay.Article)
        {
            // Runs after IsLoading is cleared, so a slow fetch is shown through IsLoadingArticle;
            // it also runs when the feed detail failed to load.
            await ShowArticleAsync();
        }
    }

    [RelayCommand]
    private void ShowWebPage()
    {
        // Ignored unless the URL is an absolute http or https address, so web mode is never
        // entered with an unusable URL.
        if (CanShowWebPage)
        {
            ShowingWebPage = true;
            ArticleNote = null;
        }
    }

    [RelayCommand]
    public async Task ShowArticleAsync()
    {
        if (Panel.Provider is not IArticleSource source)
        {
            return;
        }
        // The article is fetched at most once per view model; later switches reuse the cached
        // detail.
        if (_articleDetail == null)
        {
            IsLoadingArticle = true;
            ArticleNote = L.T("Detail_ArticleLoading");
            try
            {
                _articleDetail = await source.GetArticleAsync(Item);
            }
            catch (Exception ex)
            {
                ArticleNote = L.F("Detail_ArticleFailed", ex.Message);
                _logger.LogInformation("Article could not be loaded in panel {PanelId}: {Error}", Panel.Id, ex.GetType().Name);
                // Returning here leaves the current content and flags unchanged and keeps the
                // failure text in the note; the finally block still clears IsLoadingArticle.
                return;
            }
            finally
            {
                IsLoadingArticle = false;
            }
        }
        Show(_articleDetail);
        ShowingArticle = true;
        // Choosing the article while the web page is open leaves web mode, so the text replaces
        // the embedded page.
        ShowingWebPage = false;
        ArticleNote = null;
    }

    [RelayCommand]
    private void ShowFeedText()
    {
        // If the feed detail never loaded, the flags are still reset but the current content stays
        // visible.
        if (_feedDetail != null)
        {
            Show(_feedDetail);
        }
        ShowingArticle = false;
        ShowingWebPage = false;
        ArticleNote = null;
    }

    private void Show(ItemDetail detail)
    {
        // Every collection is rebuilt from scratch, so switching between feed and article never
        // mixes fields, attachments or thread entries of both.
        Detail = detail;
        Fields.Clear();
        foreach (var field in detail.Fields)
        {
            Fields.Add(new FieldViewModel(L.Field(field.Label), FormatValue(field)));
        }
        Attachments.Clear();
        foreach (var attachment in detail.Attachments)
        {
            Attachments.Add(attachment);
        }
        Thread.Clear();
        foreach (var entry in detail.Thread)
        {
            Thread.Add(new ThreadEntryViewModel(entry));
        }
        // Each body is derived from the other when missing: text-only details get HTML built from
        // their text, HTML-only ones get extracted plain text; with neither, Html is built from an
        // empty string.
        PlainText = detail.TextBody ?? HtmlText.ToPlainText(detail.HtmlBody);
        Html = detail.HtmlBody ?? HtmlText.TextToHtml(detail.TextBody ?? string.Empty);
        // HasRemoteContent is computed from Detail but is not listed on the Detail property, so it
        // needs this explicit notification.
        OnPropertyChanged(nameof(HasRemoteContent));
    }

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private ItemDetail? _detail;

    [ObservableProperty]
    private string? _html;

    [ObservableProperty]
    private string? _plainText;

    [ObservableProperty]
    private bool _allowRemoteImages;

    [ObservableProperty]
    private bool _showOriginalColors;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSwitchToArticle), nameof(CanSwitchToFeedText))]
    private bool _showingArticle;

    /// <summary>
    /// Most derived flags depend on this one, so all of them are re-raised on each change;
    /// AllowRemoteImages has no such attribute and is notified by hand in LoadImages.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSwitchToArticle), nameof(CanSwitchToFeedText), nameof(CanSwitchToWebPage), nameof(WebPageUrl), nameof(HasRemoteContent))]
    private bool _showingWebPage;

    [ObservableProperty]
    private bool _isLoadingArticle;

    [ObservableProperty]
    private string? _articleNote;

    /// <summary>
    /// Feed and article detail are cached separately so switching back and forth does not refetch
    /// either one.
    /// </summary>
    private ItemDetail? _feedDetail;

    private ItemDetail? _articleDetail;

    [RelayCommand]
    private void ToggleOriginalColors()
    {
        ShowOriginalColors = !ShowOriginalColors;
    }

    [RelayCommand]
    private void LoadImages()
    {
        AllowRemoteImages = true;
        OnPropertyChanged(nameof(HasRemoteContent));
    }

    [RelayCommand]
    private void OpenInBrowser()
    {
        if (Item.Url != null)
        {
            _browser.Open(Item.Url);
        }
    }

    [RelayCommand]
    private void OpenFile()
    {
        // Both file commands do nothing when the provider is not a local-file source or returns no
        // path for the item.
        if (Panel.Provider is ILocalFileSource file)
        {
            var path = file.GetLocalPath(Item);
            if (path != null)
            {
                _host.OpenFile(path);
            }
        }
    }

    [RelayCommand]
    private void ShowInFolder()
    {
        if (Panel.Provider is ILocalFileSource file)
        {
            var path = file.GetLocalPath(Item);
            if (path != null)
            {
                _host.ShowInFolder(path);
            }
        }
    }

    /// <summary>
    /// These actions and their Can* flags delegate to the owning panel, passing this detail's row.
    /// </summary>
    [RelayCommand]
    private Task MarkUnread() => Panel.SetReadAsync(Row, false);

    public bool CanTrackTime => Panel.CanTrackTime;

    [RelayCommand]
    private void ToggleTimer() => Panel.ToggleTimerCommand.Execute(Row);

    public bool CanDelete => Panel.CanDelete;

    [RelayCommand]
    private Task Delete() => Panel.DeleteAsync(Row);

    public bool CanComplete => Panel.CanComplete;

    [RelayCommand]
    private Task Complete() => Panel.CompleteAsync(Row);

    [RelayCommand]
    private async Task OpenAttachment(AttachmentInfo? attachment)
    {
        if (attachment == null || Panel.Provider is not IAttachmentSource source)
        {
            return;
        }
        // Risky file names need confirmation; declining stops before anything is downloaded or
        // written.
        if (TempFileManager.IsRisky(attachment.FileName)
            && !_host.Confirm(L.F("Attachment_RiskyConfirm", attachment.FileName)))
        {
            return;
        }
        try
        {
            await using var stream = await source.OpenAttachmentAsync(Item, attachment);
            // The path is recorded before opening, so the copy is still deleted on Dispose if
            // opening fails; the stream is disposed when the block ends, after the write.
            var path = await _temp.WriteAsync(attachment.FileName, stream);
            _tempFiles.Add(path);
            _temp.Open(path);
        }
        catch (Exception ex)
        {
            // Attachment failures reuse the Error property that load failures also set.
            Error = L.F("Attachment_OpenFailed", ex.Message);
            _logger.LogWarning("Opening attachment failed: {Error}", ex.GetType().Name);
        }
    }

    [RelayCommand]
    private void Close()
    {
        // The host receives this instance to close it; the temporary attachment files are removed
        // only when Dispose runs.
        _host.Close(this);
    }

    public void Dispose()
    {
        // Deletes every attachment copy opened from this detail; the list is not cleared, so a
        // second call passes the same paths again.
        _temp.Delete(_tempFiles);
    }

    internal static string FormatValue(DetailField field)
    {
        // Fields without a date show their raw Value; dated fields are converted to local time
        // first.
        if (field.Date is not { } date)
        {
            return field.Value;
        }
        var local = date.ToLocalTime();
        // The pattern stays fixed as weekday name, then dd.MM.yyyy, with HH:mm appended unless
        // DateOnly is set; the current culture supplies only the weekday name and digit
        // formatting.
        return local.ToString(field.DateOnly ? "dddd, dd.MM.yyyy" : "dddd, dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
    }
}
