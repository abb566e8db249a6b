/*
 * Connects the main window to MainViewModel. It forwards activation, keys and search input to the
 * view model, restores the AvalonDock layout from the layout file on load and saves it on close,
 * and reapplies the light or dark theme when Theme or Highlight changes or the system preference
 * changes. A DispatcherTimer started after loading calls the view model's Tick once a second.
 * Settings export and import go through IDialogService. An import ends in an application restart,
 * and _skipLayoutSave stops OnClosing from writing the layout in that case and after a layout
 * reset.
 */
using AvalonDock;
using AvalonDock.Core;
using AvalonDock.Layout;
using AvalonDock.Serializer.Xml;
using AvalonDock.Themes;
using DevInbox.Shell.Controls;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml;

namespace DevInbox.Shell.Views;

/// <summary>
/// Hosts the dockable layout: panels dock into panes around a central, initially empty document area
/// where detail tabs open. The layout serializer persists the docked arrangement across restarts.
/// All service wiring lives in the view model; this code-behind only hosts, drives the clock and
/// keeps the Win32 chrome integration.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);

    private readonly MainViewModel _vm;
    private readonly AppPaths _paths;
    private readonly ISettingsService _settings;
    private readonly IDialogService _dialogs;
    private readonly ILogger<MainWindow> _logger;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set by the import and by the layout reset. Once it is true, SaveLayout does nothing for the
    /// rest of this window's life.
    /// </summary>
    private bool _skipLayoutSave;
    /// <summary>
    /// Makes AddModuleMenuItems insert the module commands only the first time the menu opens.
    /// </summary>
    private bool _moduleMenuItemsAdded;

    public MainWindow(MainViewModel vm, AppPaths paths, ISettingsService settings, IDialogService dialogs, ILogger<MainWindow> logger)
    {
        ArgumentNullException.ThrowIfNull(vm);
        _vm = vm;
        _paths = paths;
        _settings = settings;
        _dialogs = dialogs;
        _logger = logger;

        InitializeComponent();
        DataContext = vm;
        // Import is disabled in demo mode, while export stays available.
        ImportSettingsMenuItem.IsEnabled = !vm.IsDemo;

        // Each tick passes the fixed TickInterval to Tick as the elapsed time rather than a
        // measured interval. Background priority places ticks behind input and rendering.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TickInterval };
        _timer.Tick += (_, _) => _vm.Tick(TickInterval);

        Loaded += OnLoaded;
        Closing += OnClosing;
        Activated += (_, _) => _vm.IsAppActive = true;
        Deactivated += (_, _) => _vm.IsAppActive = false;
        PreviewKeyDown += OnPreviewKeyDown;

        _vm.FlashRequested += (_, _) => NativeMethods.FlashTaskbar(new WindowInteropHelper(this).Handle, 2);
        _vm.PropertyChanged += OnViewModelChanged;
        // Once the layout has settled, bring a freshly opened detail to the front and activate it.
        _vm.DocumentOpened += (_, detail) => Dispatcher.BeginInvoke(
            () => LayoutInitializer.BringToFront(Dock.Layout, detail),
            DispatcherPriority.Loaded);

        // The theme is applied here so it is in place before the first render. The system event
        // subscription made here is removed in OnClosing.
        ApplyTheme();
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Activated can fire before Loaded, so the current active state is copied in first.
        // LoadLayout runs after Initialize, and its callback resolves saved panels against
        // _vm.Panels and _vm.Today as they stand at that moment. The timer starts last.
        _vm.IsAppActive = IsActive;
        _vm.Initialize();
        LoadLayout();
        _timer.Start();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // SystemEvents is static, so its handler would keep this window reachable until it is
        // removed. Ticks stop before the view model is disposed, so no tick runs against a
        // disposed model.
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        _timer.Stop();
        SaveLayout();
        _vm.Dispose();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.Theme) or nameof(MainViewModel.Highlight))
        {
            ApplyTheme();
        }
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only General-category changes are followed, and only while the theme is System.
        // BeginInvoke moves the work onto the UI thread, because SystemEvents can raise its events
        // on another thread.
        if (e.Category == UserPreferenceCategory.General && SystemTheme.Normalize(_vm.Theme) == "System")
        {
            Dispatcher.BeginInvoke(ApplyTheme);
        }
    }

    private void ApplyTheme()
    {
        var dark = SystemTheme.IsDark(_vm.Theme);
        App.ApplyTheme(dark);
        Dock.Theme = dark ? new Vs2013DarkTheme() : new Vs2013LightTheme();
        UiAnimations.Configure(_vm.Highlight.Animate);
    }

    private void LoadLayout()
    {
        // When the file is missing, the layout defined in XAML stays in place.
        if (!File.Exists(_paths.LayoutFile))
        {
            return;
        }

        try
        {
            var serializer = new XmlLayoutSerializer(Dock);
            serializer.LayoutSerializationCallback += (_, args) =>
            {
                // A saved anchorable whose ContentId matches a panel Id is given that panel, and
                // one with TodayViewModel.ContentId is given _vm.Today. Any other anchorable, and
                // every document, falls through to Discard.
                if (args.Model is ISerializableLayoutAnchorable)
                {
                    // Panels are matched by their id; the today panel by its fixed content id.
                    if (_vm.Panels.FirstOrDefault(p => p.Id == args.Model.ContentId) is { } panel)
                    {
                        args.Content = panel;
                        return;
                    }

                    if (args.Model.ContentId == TodayViewModel.ContentId)
                    {
                        args.Content = _vm.Today;
                        return;
                    }
                }

                // Detail documents and anything unknown are not restored.
                args.UnresolvedContentHandling = UnresolvedContentHandling.Discard;
            };
            serializer.Deserialize(_paths.LayoutFile);
        }
        catch (Exception ex) when (ex is InvalidOperationException or XmlException or IOException)
        {
            // Only the exception type is logged, and startup continues.
            _logger.LogWarning("layout.xml could not be restored: {Error}", ex.GetType().Name);
        }
    }

    private void SaveLayout()
    {
        if (_skipLayoutSave)
        {
            return;
        }

        try
        {
            // The root folder may not exist yet, so it is created before writing.
            Directory.CreateDirectory(_paths.Root);
            new XmlLayoutSerializer(Dock).Serialize(_paths.LayoutFile);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("layout.xml could not be saved: {Error}", ex.GetType().Name);
        }
    }

    private void OnExportSettings(object sender, RoutedEventArgs e)
    {
        var target = _dialogs.PickSaveFile(L.T("SettingsTransfer_FileFilter"), SettingsTransfer.DefaultFileName);
        if (target is null)
        {
            return;
        }

        try
        {
            // The version is cut to three parts, such as 1.4.2, and becomes "0" when the assembly
            // has no version. A null layout from CaptureLayout is passed on unchanged.
            var json = SettingsTransfer.Export(
                _settings.Current,
                CaptureLayout(),
                typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0",
                DateTimeOffset.Now);
            File.WriteAllText(target, json, Encoding.UTF8);
            _logger.LogInformation("Settings exported");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are reported to the user. Other exceptions propagate.
            _dialogs.ShowError(L.F("SettingsTransfer_ExportFailed", ex.Message));
        }
    }

    private void OnImportSettings(object sender, RoutedEventArgs e)
    {
        var source = _dialogs.PickOpenFile(L.T("SettingsTransfer_FileFilter"));
        if (source is null)
        {
            return;
        }

        SettingsPackage package;
        try
        {
            // If the file disappeared after it was picked, reading Length throws
            // FileNotFoundException, an IOException, which is handled in the catch below.
            var info = new FileInfo(source);
            // MaxFileBytes = 10,485,760 bytes (10 MiB).
            if (info.Length > SettingsTransfer.MaxFileBytes)
            {
                // Refuse before reading: an oversized "settings file" must not be pulled into memory.
                throw new InvalidDataException(L.T("SettingsTransfer_NotSettings"));
            }

            package = SettingsTransfer.Read(File.ReadAllText(source));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            _dialogs.ShowError(L.F("SettingsTransfer_ImportFailed", ex.Message));
            return;
        }

        // The user is asked only after the file has been read and parsed into a package. Declining
        // leaves everything as it was.
        if (!_dialogs.Confirm(L.F("SettingsTransfer_ConfirmImport", Path.GetFileName(source))))
        {
            return;
        }

        _logger.LogInformation("Importing settings, restarting");
        _skipLayoutSave = true; // no layout save while shutting down for the restart
        ((App)Application.Current).RestartWithImportedSettings(package);
    }

    /// <summary>The current docking arrangement as AvalonDock XML, or null if it cannot be captured.</summary>
    private string? CaptureLayout()
    {
        try
        {
            // The layout is serialized into memory so it can be embedded in the export.
            using var writer = new StringWriter(CultureInfo.InvariantCulture);
            new XmlLayoutSerializer(Dock).Serialize(writer);
            return writer.ToString();
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning("Layout could not be captured for the export: {Error}", ex.GetType().Name);
            return null;
        }
    }

    private void OnResetLayout(object sender, RoutedEventArgs e)
    {
        try
        {
            // File.Delete does not throw when the file is absent, so a reset also works when no
            // layout was ever saved.
            File.Delete(_paths.LayoutFile);
        }
        catch (IOException)
        {
            // the file is locked; leave it as it is
        }

        // The layout on screen stays as it is until the restart. Skipping the save on close keeps
        // the deleted file from being rewritten, so the next start uses the XAML layout.
        _skipLayoutSave = true;
        MessageBox.Show(this, L.T("Menu_ResetLayoutDone"), L.T("App_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+K jumps to the search box.
        if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Enter in the search box passes null and leaves the choice of result to the
                // command. Enter in the list passes the selected row.
                _vm.OpenSearchResultCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Escape:
                _vm.SearchText = string.Empty;
                _vm.IsSearchOpen = false;
                e.Handled = true;
                break;
            // Down selects the first result. UpdateLayout generates the item containers so that
            // ContainerFromIndex(0) can return one to focus.
            case Key.Down when _vm.SearchResults.Count > 0:
                _vm.SelectedSearchResult = _vm.SearchResults[0];
                SearchList.UpdateLayout();
                (SearchList.ItemContainerGenerator.ContainerFromIndex(0) as UIElement)?.Focus();
                e.Handled = true;
                break;
        }
    }

    private void OnSearchListKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                _vm.OpenSearchResultCommand.Execute(_vm.SelectedSearchResult);
                e.Handled = true;
                break;
            case Key.Escape:
                _vm.IsSearchOpen = false;
                SearchBox.Focus();
                e.Handled = true;
                break;
        }
    }

    private void OnSearchResultClick(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource is the element clicked inside a row, and its DataContext carries the row
        // view model. Clicks that resolve to anything else are ignored.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is ItemRowViewModel row)
        {
            _vm.OpenSearchResultCommand.Execute(row);
        }
    }

    private void OnMainMenuClick(object sender, RoutedEventArgs e)
    {
        // The context menu lives outside the window's tree; hand it the data context before opening.
        MainMenu.DataContext = DataContext;
        AddModuleMenuItems();
        MainMenu.PlacementTarget = MainMenuButton;
        MainMenu.IsOpen = true;
    }

    /// <summary>
    /// Inserts the modules' menu commands once, just before the separator the XAML marks as
    /// <c>ModuleCommandsEnd</c>; that separator is hidden when no module contributes a command.
    /// </summary>
    private void AddModuleMenuItems()
    {
        if (_moduleMenuItemsAdded)
        {
            return;
        }

        _moduleMenuItemsAdded = true;
        // The index advances after each insert, so module commands keep their order above the
        // separator. For example, two commands inserted at index 5 land at 5 and 6, and the
        // separator moves to 7.
        var position = MainMenu.Items.IndexOf(ModuleCommandsEnd);
        foreach (var item in _vm.ModuleMenuItems)
        {
            MainMenu.Items.Insert(position++, new MenuItem { Header = item.Header, Command = item.Command });
        }

        if (_vm.ModuleMenuItems.Count == 0)
        {
            ModuleCommandsEnd.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
