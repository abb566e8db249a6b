using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using DevInbox.Core.Abstractions;
using DevInbox.Providers.Demo;
using DevInbox.Shell.Controls;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using DevInbox.Shell.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace DevInbox.Shell;

/// <summary>
/// The program's start: the profile from the command line, the UI language, the configuration,
/// the container and the main window. It swaps the light and dark theme dictionaries, and after a
/// settings import it closes the window, writes the package and starts the program again.
/// </summary>
public partial class App : Application
{
    private static readonly Uri LightTheme = new("/src/Themes/Light.xaml", UriKind.Relative);
    private static readonly Uri DarkTheme = new("/src/Themes/Dark.xaml", UriKind.Relative);
    private static bool _dark;

    private ServiceProvider? _services;
    private AppPaths? _paths;
    private string[] _args = [];
    private SettingsPackage? _pendingImport;

    /// <summary>
    /// Puts the dark or the light dictionary in place of the theme that App.xaml merges first;
    /// everything that looks its brushes up dynamically follows.
    /// </summary>
    public static void ApplyTheme(bool dark)
    {
        if (dark == _dark)
        {
            return;
        }

        _dark = dark;
        Current.Resources.MergedDictionaries[0] = new ResourceDictionary { Source = dark ? DarkTheme : LightTheme };
    }

    /// <summary>
    /// Closes the window; once it has saved for the last time, the imported settings and layout
    /// replace the profile's files and the program starts again with the same arguments.
    /// </summary>
    public void RestartWithImportedSettings(SettingsPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        _pendingImport = package;
        MainWindow?.Close();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _args = e.Args;

        // The one profile switch: the demo runs on made-up data under a root of its own.
        var profile = new ShellProfile(e.Args.Contains("--demo", StringComparer.OrdinalIgnoreCase));
        var paths = _paths = AppPaths.For(profile);

        // Before any text is looked up: L and UiText.Pick read the UI culture.
        ApplyLanguage(SettingsService.ReadLanguage(paths.UserSettingsFile));

        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();
        var options = configuration.GetSection(AppOptions.Section).Get<AppOptions>() ?? new AppOptions();

        var services = new ServiceCollection()
            .AddShellServices(configuration, profile, paths)
            .AddLogging(builder => builder
                .AddFilter("System.Net.Http.HttpClient", LogLevel.Warning)
                .AddSerilog(CreateFileLog(paths, options), dispose: true))
            .AddSingleton<ICredentialStore, WindowsCredentialStore>()
            .AddSingleton<IDialogService, DialogService>()
            .AddSingleton<MainWindow>();
        _services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });

        WebPageView.Browser = _services.GetRequiredService<IBrowserLauncher>();
        WebPageView.UserDataFolder = paths.BrowserDataDirectory;

        if (profile.IsDemo)
        {
            _services.GetRequiredService<DemoSimulator>().Start();
        }

        // The window runs the view model's Initialize and restores the layout once loaded.
        var window = _services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Closed += OnMainWindowClosed;
        if (_services.GetRequiredService<ISettingsService>().Current.StartMinimized)
        {
            window.WindowState = WindowState.Minimized;
        }

        window.Show();
    }

    /// <summary>
    /// The window has saved its layout and the view model its state: the services go, the
    /// embedded browser's data is cleared, a pending import is written and the program restarted.
    /// </summary>
    private async void OnMainWindowClosed(object? sender, EventArgs e)
    {
        // Some singletons (the IMAP provider) are only asynchronously disposable.
        if (_services is not null) await _services.DisposeAsync();
        await WebPageView.ClearBrowsingDataAsync();
        WebPageView.DeleteUserDataFolder();

        if (_pendingImport is { } package && _paths is not null)
        {
            SettingsTransfer.Apply(package, _paths);
            var restart = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
            foreach (var argument in _args)
            {
                restart.ArgumentList.Add(argument);
            }

            Process.Start(restart)?.Dispose();
        }

        Shutdown();
    }

    /// <summary>A language set in the settings ("de", "en"); none leaves the system's.</summary>
    private static void ApplyLanguage(string? language)
    {
        if (string.IsNullOrEmpty(language))
        {
            return;
        }

        try
        {
            var culture = CultureInfo.GetCultureInfo(language);
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
            // an unknown name leaves the system's language
        }
    }

    /// <summary>Daily log files under the log folder; those older than the retention go.</summary>
    private static Serilog.Core.Logger CreateFileLog(AppPaths paths, AppOptions options) =>
        new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(paths.LogDirectory, "devinbox-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: null,
                retainedFileTimeLimit: TimeSpan.FromDays(Math.Max(1, options.Logging.RetentionDays)))
            .CreateLogger();
}
