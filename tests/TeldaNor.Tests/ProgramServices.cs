using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaNor.Core.Catalog;
using TeldaNor.Data;
using TeldaNor.Desktop;
using TeldaNor.Desktop.Cloud;
using TeldaNor.Desktop.Preferences;
using TeldaNor.Desktop.Scheduling;
using TeldaNor.Desktop.Updates;

namespace TeldaNor.Tests;

/// <summary>
/// The Desktop program's own services, registered by Program.ConfigureServices and prepared as
/// Program.Main prepares them, over a new data folder. Every outside address points at a loopback
/// port where nothing listens, so no background host reaches the internet.
/// </summary>
public sealed class ProgramServices : IAsyncDisposable
{
    private const string Nowhere = "http://127.0.0.1:9";

    public ProgramServices()
    {
        // Set before anything resolves the database path: DbPathProvider reads
        // LocalApplicationData, which is $XDG_DATA_HOME on Linux.
        Folder = Directory.CreateTempSubdirectory("teldanor-desktop-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        Environment.SetEnvironmentVariable("TELDANOR_CLOUD_URL", Nowhere);
        Environment.SetEnvironmentVariable("TELDANOR_UPDATES_URL", Nowhere);
        Environment.SetEnvironmentVariable("TELDANOR_GOOGLE_AUTH_URL", Nowhere);

        Provider = Configure().BuildServiceProvider();
        typeof(Program).GetProperty(nameof(Program.Services))!.SetValue(null, Provider);

        using (var context = Get<IDbContextFactory<TeldaNorDbContext>>().CreateDbContext())
        {
            context.Database.Migrate();
        }

        Get<ICatalogService>().EnsureDefaultsAsync().GetAwaiter().GetResult();
        Get<UiPreferences>().LoadAsync().GetAwaiter().GetResult();
        Get<CloudSession>().LoadAsync().GetAwaiter().GetResult();
    }

    public string Folder { get; }

    public ServiceProvider Provider { get; }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>
    /// The registrations of Program.ConfigureServices, which is private to the program.
    /// </summary>
    public static ServiceCollection Configure()
    {
        var services = new ServiceCollection();
        typeof(Program).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [services]);
        return services;
    }

    /// <summary>
    /// Stops the background hosts Main starts, then drops the provider undisposed, as the program
    /// does: disposing it would dispose the cloud sync once for each of its two registrations.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Get<ScheduleHost>().StopAsync();
        Get<AppUpdateHost>().Dispose();
        Get<CloudCatalogSync>().Dispose();
        typeof(Program).GetProperty(nameof(Program.Services))!.SetValue(null, null);
        SqliteConnection.ClearAllPools();
        try
        {
            Directory.Delete(Folder, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
