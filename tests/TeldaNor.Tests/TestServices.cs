using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Credentials;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Preferences;
using TeldaNor.Core.Runtimes;
using TeldaNor.Core.Scheduling;
using TeldaNor.Core.Scripts;
using TeldaNor.Core.Transfer;
using TeldaNor.Data;
using TeldaNor.Data.Repositories;
using TeldaNor.Services.Catalog;
using TeldaNor.Services.Credentials;
using TeldaNor.Services.Execution;
using TeldaNor.Services.Preferences;
using TeldaNor.Services.Runtimes;
using TeldaNor.Services.Scheduling;
using TeldaNor.Services.Scripts;
using TeldaNor.Services.Transfer;

namespace TeldaNor.Tests;

/// <summary>
/// The lower layers registered as Program.ConfigureServices registers them, over a new SQLite file
/// in a folder of its own, migrated and with the default catalog in place.
/// </summary>
public sealed class TestServices : IDisposable
{
    public TestServices()
    {
        Folder = Directory.CreateTempSubdirectory("teldanor-test-").FullName;
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDbContextFactory<TeldaNorDbContext>(options =>
            options.UseSqlite("Data Source=" + Path.Combine(Folder, "teldanor.db") + ";Pooling=False"));
        services.AddTransient<ICatalogService, CatalogService>();
        services.AddSingleton<IScriptExecutionService, ScriptExecutionService>();
        services.AddTransient<ICloudCredentialService, CloudCredentialService>();
        services.AddTransient<IRunEnvironmentProvider, CredentialRunEnvironmentProvider>();
        services.AddTransient<IScriptRepository, ScriptRepository>();
        services.AddTransient<IScheduleRepository, ScheduleRepository>();
        services.AddSingleton<IScheduleService, ScheduleService>();
        services.AddTransient<IScriptService, ScriptService>();
        services.AddTransient<IRuntimeService, RuntimeService>();
        services.AddTransient<IRuntimeResolver, RuntimeResolver>();
        services.AddSingleton<IDockerCli, DockerCli>();
        services.AddSingleton<IDockerHostLauncher, DockerHostLauncher>();
        services.AddSingleton(_ => new DockerRuntimeFileLocator(null));
        services.AddTransient<IDockerBaseImageStore, DockerBaseImageStore>();
        services.AddTransient<IDockerDecorationStore, DockerDecorationStore>();
        services.AddTransient<IDockerImageService, DockerImageService>();
        services.AddTransient<IAppSettingsStore, AppSettingsStore>();
        services.AddTransient<IAppStateService, AppStateService>();
        Provider = services.BuildServiceProvider();

        using (var context = Get<IDbContextFactory<TeldaNorDbContext>>().CreateDbContext())
        {
            context.Database.Migrate();
        }

        Get<ICatalogService>().EnsureDefaultsAsync().GetAwaiter().GetResult();
    }

    public string Folder { get; }

    public ServiceProvider Provider { get; }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public void Dispose()
    {
        Provider.Dispose();
        try
        {
            Directory.Delete(Folder, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
