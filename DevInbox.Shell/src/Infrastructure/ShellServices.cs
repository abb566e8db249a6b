using DevInbox.Core.Abstractions;
using DevInbox.Core.Persistence;
using DevInbox.Core.Tracking;
using DevInbox.Providers.Demo;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DevInbox.Shell.Infrastructure;

/// <summary>
/// The composition root's registrations that need no WPF type: configuration, paths, state,
/// settings, providers, every module of <see cref="ModuleCatalog"/> and, in the demo, its data
/// and simulator. The App adds the window, the dialogs, the credential store and the log files.
/// </summary>
public static class ShellServices
{
    /// <summary>Registers the shell's services for one profile.</summary>
    public static IServiceCollection AddShellServices(
        this IServiceCollection services, IConfiguration configuration, ShellProfile profile, AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(profile);

        services.AddSingleton(configuration);
        services.Configure<AppOptions>(configuration.GetSection(AppOptions.Section));
        services.AddSingleton(profile);
        services.AddSingleton(paths);
        services.AddSingleton(TimeProvider.System);
        services.AddLogging();

        services.AddSingleton<IStateStore>(sp =>
            new JsonFileStateStore(paths.StateDirectory, sp.GetRequiredService<ILogger<JsonFileStateStore>>()));
        // A factory, so the cap comes from the options rather than the constructor's default.
        services.AddSingleton<ISeenItemTracker>(sp => new SeenItemTracker(
            sp.GetRequiredService<IStateStore>(),
            sp.GetRequiredService<IOptions<AppOptions>>().Value.State.SeenCapPerPanel));
        services.AddSingleton<IBrowserLauncher, BrowserLauncher>();
        services.AddSingleton<IFileLauncher, FileLauncher>();
        services.AddSingleton<TempFileManager>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<AccountProviders>();
        services.AddSingleton<IAccountProviders>(sp => sp.GetRequiredService<AccountProviders>());
        services.AddSingleton<IProviderRegistry, ProviderRegistry>();
        services.AddSingleton(sp => WithDemoSessions(ActivatorUtilities.CreateInstance<TimeTracker>(sp), profile));
        services.AddSingleton<MainViewModel>();

        var context = new ModuleContext(configuration, profile.IsDemo);
        foreach (var register in ModuleCatalog.Public)
        {
            register(services, context);
        }

        if (profile.IsDemo)
        {
            AddDemo(services);
        }

        return services;
    }

    /// <summary>
    /// The demo's made-up data: the providers the modules' demo panels name, each as itself and
    /// as the same <see cref="ISourceProvider"/> instance, and the simulator that feeds them.
    /// </summary>
    private static void AddDemo(IServiceCollection services)
    {
        services.AddSingleton<DemoDataStore>();
        AddDemoProvider<DemoMailProvider>(services);
        AddDemoProvider<DemoFeedProvider>(services);
        AddDemoProvider<DemoJiraProvider>(services);
        AddDemoProvider<DemoTodoistProvider>(services);
        AddDemoProvider<DemoCalendarProvider>(services);
        services.AddSingleton<DemoSimulator>();
    }

    /// <summary>
    /// In the demo, a timer with nothing recorded yet starts out with the catalog's session
    /// history on the demo Jira tickets.
    /// </summary>
    private static TimeTracker WithDemoSessions(TimeTracker tracker, ShellProfile profile)
    {
        if (!profile.IsDemo || tracker.Stopped.Count > 0)
        {
            return tracker;
        }

        foreach (var (ticket, minutesAgo, durationMinutes) in DemoCatalog.JiraSessions)
        {
            tracker.Toggle(DemoJiraProvider.ProviderId, DemoCatalog.JiraConnectionId, ticket, ticket);
            tracker.Stop();
            var start = tracker.Now.AddMinutes(-minutesAgo);
            tracker.Update(tracker.Stopped[^1].Id, start, start.AddMinutes(durationMinutes), null);
        }

        return tracker;
    }

    private static void AddDemoProvider<T>(IServiceCollection services) where T : class, ISourceProvider
    {
        services.AddSingleton<T>();
        services.AddSingleton<ISourceProvider>(sp => sp.GetRequiredService<T>());
    }
}
