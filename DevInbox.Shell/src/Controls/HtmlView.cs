using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DevInbox.Core.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace DevInbox.Shell.Controls;

/// <summary>
/// Shows an item's HTML body in a sandboxed WebView2: scripts off, no dialogs, downloads or
/// permissions, every navigation away from the body cancelled (user-clicked web and mail links go
/// to the system browser), and remote content (images, styles, fonts) blocked by a content
/// security policy until <see cref="AllowRemoteImages"/> is set. Without the WebView2 runtime the
/// body is shown as plain text (<see cref="PlainText"/>, else the HTML's text).
/// </summary>
public sealed class HtmlView : ContentControl
{
    public static readonly DependencyProperty HtmlProperty = DependencyProperty.Register(
        nameof(Html), typeof(string), typeof(HtmlView),
        new PropertyMetadata(null, static (d, _) => ((HtmlView)d).Render()));

    public static readonly DependencyProperty PlainTextProperty = DependencyProperty.Register(
        nameof(PlainText), typeof(string), typeof(HtmlView),
        new PropertyMetadata(null, static (d, _) => { if (((HtmlView)d).Content is ScrollViewer) ((HtmlView)d).ShowPlainText(); }));

    public static readonly DependencyProperty AllowRemoteImagesProperty = DependencyProperty.Register(
        nameof(AllowRemoteImages), typeof(bool), typeof(HtmlView),
        new PropertyMetadata(false, static (d, _) => ((HtmlView)d).Render()));

    public static readonly DependencyProperty ShowOriginalColorsProperty = DependencyProperty.Register(
        nameof(ShowOriginalColors), typeof(bool), typeof(HtmlView),
        new PropertyMetadata(false, static (d, _) => ((HtmlView)d).Render()));

    private WebView2? _webView;
    private bool _initializing;

    public HtmlView()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>The HTML body to show.</summary>
    public string? Html
    {
        get => (string?)GetValue(HtmlProperty);
        set => SetValue(HtmlProperty, value);
    }

    /// <summary>The body as text, shown instead when there is no WebView2 runtime.</summary>
    public string? PlainText
    {
        get => (string?)GetValue(PlainTextProperty);
        set => SetValue(PlainTextProperty, value);
    }

    /// <summary>Whether remote images (and other remote content) may load.</summary>
    public bool AllowRemoteImages
    {
        get => (bool)GetValue(AllowRemoteImagesProperty);
        set => SetValue(AllowRemoteImagesProperty, value);
    }

    /// <summary>False gives the page the theme's background and text colours as its defaults;
    /// true leaves the message's own (browser default) colours.</summary>
    public bool ShowOriginalColors
    {
        get => (bool)GetValue(ShowOriginalColorsProperty);
        set => SetValue(ShowOriginalColorsProperty, value);
    }

    /// <summary>Whether a WebView2 runtime is installed.</summary>
    public static bool IsRuntimeAvailable()
    {
        try
        {
            return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (Exception e) when (e is WebView2RuntimeNotFoundException or DllNotFoundException or COMException)
        {
            return false;
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_webView != null || _initializing) return;
        _initializing = true;
        try
        {
            // The environment is the one WebPageView uses: one per user data folder.
            var environment = await WebPageView.GetEnvironmentAsync();
            if (environment == null || !IsLoaded)
            {
                ShowPlainText();
                return;
            }

            var webView = new WebView2();
            Content = webView;
            await webView.EnsureCoreWebView2Async(environment);
            Configure(webView.CoreWebView2);
            _webView = webView;
            Render();
        }
        catch (Exception)
        {
            ShowPlainText();
        }
        finally
        {
            _initializing = false;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _webView?.Dispose();
        _webView = null;
        Content = null;
    }

    private static void Configure(CoreWebView2 core)
    {
        var settings = core.Settings;
        settings.IsScriptEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.IsWebMessageEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = true;

        // Only the body handed over by NavigateToString loads here; a clicked link goes to the
        // browser, anything else (meta refresh, forms) is dropped.
        core.NavigationStarting += (_, e) =>
        {
            if (!e.IsUserInitiated && (e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                                       || e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)))
                return;
            e.Cancel = true;
            if (e.IsUserInitiated && IsOutsideLink(e.Uri)) WebPageView.Browser?.Open(e.Uri);
        };
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (e.IsUserInitiated && IsOutsideLink(e.Uri)) WebPageView.Browser?.Open(e.Uri);
        };
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
    }

    /// <summary>Web and mail links only: no file or other scheme is handed to the system.</summary>
    private static bool IsOutsideLink(string url) =>
        WebPageView.IsWebUrl(url) || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);

    private void Render()
    {
        if (_webView?.CoreWebView2 is { } core)
            core.NavigateToString(Compose());
        else if (Content is ScrollViewer)
            ShowPlainText();
    }

    /// <summary>The body behind a policy that allows inline content only (plus remote content
    /// when allowed) and, unless original colours are wanted, the theme's colours as defaults.</summary>
    private string Compose()
    {
        var remote = AllowRemoteImages ? " http: https:" : string.Empty;
        var policy = $"default-src 'none'; img-src data: cid:{remote}; style-src 'unsafe-inline'{remote}; font-src data:{remote}";
        var head = $"<meta http-equiv=\"Content-Security-Policy\" content=\"{policy}\"><meta charset=\"utf-8\">";
        if (!ShowOriginalColors && ThemeColor("Brush.Surface") is { } background && ThemeColor("Brush.Text") is { } text)
            head += $"<style>html {{ background: {background}; color: {text}; }}</style>";
        return head + (Html ?? string.Empty);
    }

    private string? ThemeColor(string key) =>
        TryFindResource(key) is SolidColorBrush { Color: var c } ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : null;

    private void ShowPlainText()
    {
        var text = new TextBlock
        {
            Text = PlainText ?? HtmlText.ToPlainText(Html),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8)
        };
        Content = new ScrollViewer { Content = text, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
