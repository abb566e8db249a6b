/*
 * Hosts an http or https Source in a WebView2 with a back, forward, reload and open-externally
 * toolbar, or shows a muted message when the engine can't start. OnLoaded builds the view against
 * one process-wide environment, configures it and navigates. OnUnloaded remembers the current page
 * in _current and disposes the view, so the next Loaded rebuilds and returns to that page. Links
 * and new windows that don't stay inside are handed to the static Browser, and the static cleanup
 * methods clear the last profile's data and delete UserDataFolder.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DevInbox.Shell.Infrastructure;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;

namespace DevInbox.Shell.Controls;

public sealed class WebPageView : ContentControl
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(string), typeof(WebPageView),
        new PropertyMetadata(null, static (d, _) => ((WebPageView)d).OnSourceChanged()));

    // 一台用户机器上只允许有一份 WebView2 数据文件夹，于是环境只能有一个：
    // 两个组件各造一份就会互相争用、把自己卡死。
    private static Task<CoreWebView2Environment>? _environment;
    /// <summary>
    /// Holds the profile of the most recently initialized view. ClearBrowsingDataAsync uses it and
    /// does nothing while it is null.
    /// </summary>
    private static CoreWebView2Profile? _profile;

    private WebView2? _webView;
    private TextBlock? _address;
    private Button? _back, _forward;
    /// <summary>
    /// Set while OnLoaded is awaiting, so a second Loaded or a Source change can't start another
    /// build.
    /// </summary>
    private bool _initializing;

    // 内核重建时还原到这里，而不是回初始的 Source。
    private string? _current;

    /// <summary>非网页链接、新窗口请求送这里做系统打开。</summary>
    public static IBrowserLauncher? Browser { get; set; }

    /// <summary>引擎数据放哪；null 时用引擎默认位置。</summary>
    public static string? UserDataFolder { get; set; }

    public WebPageView()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public string Source
    {
        get => (string)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>
    /// 清掉引擎保存的浏览数据 —— 退出时调用。2 秒没有响应就放弃。
    /// </summary>
    public static async Task ClearBrowsingDataAsync()
    {
        var profile = _profile;
        if (profile is null) return;
        try
        {
            // Only these three exception types are swallowed, including the timeout from
            // WaitAsync; any other exception reaches the caller.
            await profile.ClearBrowsingDataAsync().WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException or TimeoutException)
        {
        }
    }

    /// <summary>
    /// 把引擎的数据文件夹整个删掉 —— 退出时调用，下次启动会重新建立，不继承本次会话的任何数据。
    /// </summary>
    public static void DeleteUserDataFolder()
    {
        try
        {
            // Nothing happens when no folder is configured or the folder is absent, and IO or
            // access errors during deletion are ignored.
            if (UserDataFolder != null && Directory.Exists(UserDataFolder))
                Directory.Delete(UserDataFolder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    internal static bool IsWebUrl(string? url)
    {
        // Only absolute http or https URIs pass; null, relative strings and schemes such as mailto
        // or file return false.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
    }

    internal static async Task<CoreWebView2Environment?> CreateEnvironmentAsync()
    {
        if (!HtmlView.IsRuntimeAvailable()) return null;
        try
        {
            var options = new CoreWebView2EnvironmentOptions
            {
                AreBrowserExtensionsEnabled = false,
                EnableTrackingPrevention = true
            };
            // A null browser folder makes the library use the installed runtime, and a null
            // UserDataFolder gives the engine's default location.
            return await CoreWebView2Environment.CreateAsync(null, UserDataFolder, options);
        }
        catch (Exception e) when (e is WebView2RuntimeNotFoundException or COMException or UnauthorizedAccessException)
        {
            // 返回 null 让调用方显示「不可用」而不是崩掉。
            return null;
        }
    }

    internal static Task<CoreWebView2Environment?> GetEnvironmentAsync()
    {
        // The task is created on the first call and cached, so every later call awaits the same
        // task and views never create separate environments.
        return _environment ??= CreateEnvironmentAsync();
    }

    private void OnSourceChanged()
    {
        // A new Source discards the remembered page. If the engine is ready, it navigates now;
        // otherwise a loaded control retries the build. A build already in progress picks up the
        // new Source in its final Navigate, because _current is now null.
        _current = null;
        if (_webView?.CoreWebView2 != null) Navigate();
        else if (IsLoaded) OnLoaded(this, new RoutedEventArgs());
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Returns without doing anything if a view exists, a build is in progress or Source isn't
        // an http(s) URL, and the content is left unchanged in that case.
        if (_webView != null || _initializing || !IsWebUrl(Source)) return;
        _initializing = true;
        WebView2? webView = null;
        try
        {
            var environment = await GetEnvironmentAsync();
            if (environment == null || !IsLoaded)
            {
                ShowUnavailable();
                return;
            }

            webView = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.White };
            Content = BuildLayout(webView);
            await webView.EnsureCoreWebView2Async(environment);
            // Unloaded during setup: this engine is released, and the next Loaded builds a fresh one.
            if (!IsLoaded)
            {
                webView.Dispose();
                return;
            }

            Configure(webView.CoreWebView2);
            // The profile and _webView are stored only after configuration succeeds, so Navigate
            // and UpdateToolbar never see a half-built engine.
            _profile = webView.CoreWebView2.Profile;
            _webView = webView;
            Navigate();
        }
        catch (Exception)
        {
            // Any failure, including one inside EnsureCoreWebView2Async, replaces the content with
            // the unavailable message and releases the view it had built.
            webView?.Dispose();
            ShowUnavailable();
        }
        finally
        {
            // Cleared on every exit path, so a later Loaded or Source change can build again.
            _initializing = false;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // 记住当前地址（重建内核时还原），然后拆掉内核。
        _current = _webView?.CoreWebView2?.Source is { } url && IsWebUrl(url) ? url : _current;
        _webView?.Dispose();
        _webView = null;
        Content = null;
    }

    private void Navigate()
    {
        // _current takes precedence over Source, so a rebuilt view returns to the page last shown,
        // for example after the user followed links.
        var url = _current ?? Source;
        if (_webView?.CoreWebView2 is { } core && IsWebUrl(url)) core.Navigate(url);
    }

    private static void Configure(CoreWebView2 core)
    {
        var settings = core.Settings;
        settings.IsScriptEnabled = true; // 渲染现代 Web 页面需要脚本
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.IsWebMessageEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.AreDevToolsEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = true;
        core.Profile.PreferredTrackingPreventionLevel = CoreWebView2TrackingPreventionLevel.Strict;

        // 页面自己的链接不许在这里开一台额外的浏览器；交给系统的默认浏览器。
        core.NavigationStarting += (_, e) =>
        {
            // http and https navigations proceed in place. Any other scheme is cancelled and
            // handed to Browser, but only when the user started it.
            if (IsWebUrl(e.Uri)) return;
            e.Cancel = true;
            if (e.IsUserInitiated) Browser?.Open(e.Uri);
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Always marked handled, so the page never opens its own window; user-initiated
            // requests go to Browser.
            e.Handled = true;
            if (e.IsUserInitiated) Browser?.Open(e.Uri);
        };
        // 本地数据的边界不允许把任何东西写进下载目录。
        core.DownloadStarting += (_, e) => e.Cancel = true;
        // 页面请求的权限一律拒绝。
        core.PermissionRequested += (_, e) =>
            e.State = CoreWebView2PermissionState.Deny;
    }

    private UIElement BuildLayout(WebView2 webView)
    {
        // Each button acts on whatever engine _webView holds when clicked, so the buttons do
        // nothing once OnUnloaded has run.
        _back = ToolButton("\uE72B", L.T("Web_Back"), () => _webView?.CoreWebView2?.GoBack());
        _forward = ToolButton("\uE72A", L.T("Web_Forward"), () => _webView?.CoreWebView2?.GoForward());
        var reload = ToolButton("\uE72C", L.T("Web_Reload"), () => _webView?.CoreWebView2?.Reload());
        var external = ToolButton("\uE8A7", L.T("Detail_OpenInBrowser"), () =>
        {
            if (_webView?.CoreWebView2?.Source is { } url && IsWebUrl(url)) Browser?.Open(url);
        });
        _back.IsEnabled = _forward.IsEnabled = false;

        _address = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 11
        };
        _address.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");

        webView.SourceChanged += (_, _) => UpdateToolbar();
        webView.NavigationCompleted += (_, _) => UpdateToolbar();

        var toolbar = new DockPanel { Margin = new Thickness(4, 2, 4, 2) };
        foreach (var button in new Button[] { _back, _forward, reload })
        {
            DockPanel.SetDock(button, Dock.Left);
            toolbar.Children.Add(button);
        }
        DockPanel.SetDock(external, Dock.Right);
        toolbar.Children.Add(external);
        // Added last, so with DockPanel's default last-child fill the address takes the space
        // between the left buttons and the external button.
        toolbar.Children.Add(_address);

        var bar = new Border { Child = toolbar, BorderThickness = new Thickness(0, 0, 0, 1) };
        bar.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
        bar.SetResourceReference(Border.BackgroundProperty, "Brush.SurfaceAlt");

        var layout = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        layout.Children.Add(bar);
        layout.Children.Add(webView);
        return layout;
    }

    private Button ToolButton(string glyph, string tooltip, Action click)
    {
        var button = new Button { Content = glyph, ToolTip = tooltip };
        button.SetResourceReference(StyleProperty, "IconButton");
        // Glyph-only buttons get the tooltip as their automation name, so screen readers have text
        // to announce.
        AutomationProperties.SetName(button, tooltip);
        button.Click += (_, _) => click();
        return button;
    }

    private void UpdateToolbar()
    {
        if (_webView?.CoreWebView2 is not { } core) return;
        // The ! reads hold because BuildLayout assigns these fields before attaching the handlers
        // that call this method.
        _back!.IsEnabled = core.CanGoBack;
        _forward!.IsEnabled = core.CanGoForward;
        _address!.Text = core.Source;
        _address.ToolTip = core.Source;
    }

    private void ShowUnavailable()
    {
        var message = new TextBlock
        {
            Text = L.T("Web_Unavailable"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(16)
        };
        message.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        Content = message;
    }
}
