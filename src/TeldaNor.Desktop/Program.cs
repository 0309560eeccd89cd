/*
 * Builds the dependency-injection container, prepares the database and shared state, starts the
 * background hosts, then hands control to the Avalonia desktop lifetime. Main runs a fixed order:
 * register every service, build the provider into the static Services property, migrate the
 * database, seed catalog defaults, load UI preferences and the cloud session, start catalog sync,
 * the schedule host and the update host, and only then start the UI. Singleton registrations hold
 * state shared by every consumer for the whole run. Transient registrations give a fresh instance
 * on each resolution.
 */
using System;
using Avalonia;
using ReactiveUI.Avalonia;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Cloud;
using TeldaNor.Core.Credentials;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Helpers;
using TeldaNor.Core.Runtimes;
using TeldaNor.Core.Preferences;
using TeldaNor.Core.Scheduling;
using TeldaNor.Core.Scripts;
using TeldaNor.Core.Transfer;
using TeldaNor.Core.Updates;
using TeldaNor.Data;
using TeldaNor.Data.Repositories;
using TeldaNor.Desktop.Cloud;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Lifecycle;
using TeldaNor.Desktop.Lifecycle.Hotkeys;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.Notifications;
using TeldaNor.Desktop.Scheduling;
using TeldaNor.Desktop.Updates;
using TeldaNor.Desktop.ViewModels;
using TeldaNor.Services.Catalog;
using TeldaNor.Services.Cloud;
using TeldaNor.Services.Credentials;
using TeldaNor.Services.Execution;
using TeldaNor.Services.Runtimes;
using TeldaNor.Services.Preferences;
using TeldaNor.Services.Scheduling;
using TeldaNor.Services.Scripts;
using TeldaNor.Services.Transfer;
using TeldaNor.Services.Updates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TeldaNor.Desktop.Preferences;

namespace TeldaNor.Desktop;

public static class Program
{
    /// <summary>
    /// Null until Main builds the provider; the private setter means only this class assigns it.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }

    /// <summary>
    /// Marks the main thread as a single-threaded apartment, which Windows desktop UI interop
    /// expects on the thread that runs the UI.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        var services = new ServiceCollection();
        // All registrations must be added before BuildServiceProvider, because the built provider
        // does not see later changes to the collection.
        ConfigureServices(services);

        Services = services.BuildServiceProvider();

        // A context is created from the factory just for migration and disposed straight after.
        // Migrate applies pending migrations and creates the SQLite database if it does not exist.
        using (var ctx = Services.GetRequiredService<IDbContextFactory<TeldaNorDbContext>>().CreateDbContext())
        {
            ctx.Database.Migrate();
        }

        // Runs after migration so any database access it makes sees the current schema.
        // GetAwaiter().GetResult() blocks until done and rethrows the original exception rather
        // than an AggregateException.
        Services.GetRequiredService<ICatalogService>().EnsureDefaultsAsync().GetAwaiter().GetResult();

        Services.GetRequiredService<UiPreferences>().LoadAsync().GetAwaiter().GetResult();

        // The session is loaded before the catalog sync starts. Resolving these singletons here
        // creates the same instances the UI later receives.
        Services.GetRequiredService<CloudSession>().LoadAsync().GetAwaiter().GetResult();
        Services.GetRequiredService<CloudCatalogSync>().Start();
        Services.GetRequiredService<ScheduleHost>().Start();
        Services.GetRequiredService<Updates.AppUpdateHost>().Start();

        // Blocks until the desktop application shuts down, so Main returns only after the UI
        // closes.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        // Prints the database path to the console each time the services are configured.
        Console.WriteLine(DbPathProvider.GetDbPath());

        // These are registered once at startup and shared for the whole app lifetime.
        services.AddSingleton<IToastService, ToastService>();
        services.AddSingleton<AppLifetimeHost>();

        // Global hotkey. Created via a factory.
        services.AddSingleton<IGlobalHotkeyService>(_ => GlobalHotkeyServiceFactory.Create());

        // The minimized view: one shared host, a transient view model.
        services.AddSingleton<MinimizedViewHost>();
        // Each resolution gets a new view model, while the host above stays shared.
        services.AddTransient<MinimizedViewModel>();

        // Consumers create short-lived contexts from the factory instead of sharing one. EF writes
        // its Information-level and higher logs to the console.
        services.AddDbContextFactory<TeldaNorDbContext>(options =>
            options.UseSqlite("Data Source=" + DbPathProvider.GetDbPath())
                   .LogTo(Console.WriteLine, LogLevel.Information));

        services.AddSingleton<CatalogSession>();
        services.AddTransient<ICatalogService, CatalogService>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IScriptExecutionService, ScriptExecutionService>();
        services.AddTransient<ICloudCredentialService, CloudCredentialService>();
        services.AddTransient<IRunEnvironmentProvider, CredentialRunEnvironmentProvider>();
        services.AddTransient<IRunPrompt, RunPrompt>();
        services.AddTransient<IScriptRepository, ScriptRepository>();
        services.AddTransient<IScheduleRepository, ScheduleRepository>();
        services.AddSingleton<IScheduleService, ScheduleService>();
        services.AddSingleton<ScheduleHost>();
        services.AddTransient<IScriptService, ScriptService>();
        services.AddTransient<IRuntimeService, RuntimeService>();
        services.AddTransient<EditScriptViewModelFactory>();
        services.AddTransient<ScriptViewModelFactory>();
        services.AddTransient<AddScriptViewModelFactory>();
        services.AddTransient<ScriptRunHistoryViewModelFactory>();
        services.AddTransient<ScriptParameterSetsViewModelFactory>();
        services.AddSingleton<SearchResultsViewModelFactory>();
        services.AddTransient<QuickRunner>();

        services.AddTransient<IRuntimeResolver, RuntimeResolver>();

        services.AddSingleton<IDockerCli, DockerCli>();
        services.AddSingleton<IDockerHostLauncher, DockerHostLauncher>();
        // The factory runs once on first request and passes null to the locator's constructor.
        services.AddSingleton(_ => new DockerRuntimeFileLocator(null));
        services.AddTransient<IDockerBaseImageStore, DockerBaseImageStore>();
        services.AddTransient<IDockerDecorationStore, DockerDecorationStore>();
        services.AddTransient<IDockerImageService, DockerImageService>();

        services.AddTransient<IAppSettingsStore, AppSettingsStore>();
        services.AddTransient<IAppStateService, AppStateService>();

        // Updates
        services.AddSingleton(_ => new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(90) });
        // The update service owns its HttpClient; TELDANOR_UPDATES_URL points its endpoint elsewhere
        // (a stand-in).
        services.AddSingleton<IAppUpdateService>(sp => new AppUpdateService(
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(30) },
            sp.GetRequiredService<TeldaNor.Core.Preferences.IAppSettingsStore>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TeldaNor.Services.Updates.AppUpdateService>>(),
            Environment.GetEnvironmentVariable("TELDANOR_UPDATES_URL") ?? "https://updates.example",
            ownsHttpClient: true));
        services.AddSingleton<AppUpdateHost>();

        // Cloud
        services.AddTransient<ITeldaNorCloudClient, TeldaNorCloudClient>();
        services.AddSingleton<GooglePkceSignIn>();
        services.AddSingleton<UiPreferences>();
        services.AddSingleton<CloudSession>();

        // Catalog change notification. One hub, registered against both interfaces.
        services.AddSingleton<CatalogChangeHub>();
        // Forwarding to the concrete registration makes the interface and the class resolve to one
        // instance. AddSingleton<ICatalogChangeNotifier, CatalogChangeHub>() would create a
        // second, separate hub.
        services.AddSingleton<ICatalogChangeNotifier>(sp => sp.GetRequiredService<CatalogChangeHub>());
        services.AddSingleton<CloudCatalogSync>();
        // Same forwarding, so code that injects the interface shares the sync instance that Main
        // starts.
        services.AddSingleton<ICloudCatalogSync>(sp => sp.GetRequiredService<CloudCatalogSync>());

        services.AddTransient<DockerImagesViewModel>();
        services.AddTransient<CredentialsViewModel>();
        services.AddTransient<CloudViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<PreferencesViewModel>();
        services.AddTransient<AboutViewModel>();
        services.AddTransient<ScheduleManagerViewModel>();
        services.AddTransient<ScheduleEditorViewModelFactory>();

        //Logging
        services.AddLogging(builder =>
        {
            // Every ILogger<T> resolved from the container, such as the one QuickRunner takes,
            // writes to the console at Information level and above.
            builder.AddConsole();
            builder.SetMinimumLevel(LogLevel.Information);
        });


        services.AddTransient<HomeViewModel>();
        services.AddTransient<EditScriptViewModel>();
        services.AddTransient<AddScriptViewModel>();
        services.AddTransient<ScriptViewModel>();
        services.AddTransient<ScriptsViewModel>();
        services.AddTransient<DeletedScriptsViewModel>();
        services.AddTransient<CatalogBrowserViewModel>();
        // One main window and its view model per provider, so state kept on them lasts for the
        // whole session.
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<MainWindow>();
    }

    /// <summary>
    /// Platform detection chooses the windowing backend. Avalonia's own logs go to Trace, and
    /// ReactiveUI is wired in with an empty configuration callback.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace()
            .UseReactiveUI(_ => { });
}
