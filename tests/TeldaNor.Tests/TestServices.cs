using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaNor.Core.Catalog;
using TeldaNor.Data;

namespace TeldaNor.Tests;

/// <summary>
/// The program's services as Program.ConfigureServices registers them, with only the database
/// swapped for a new SQLite file in a folder of its own, migrated and with the default catalog in
/// place. No process-wide variable is set, so these tests may run side by side.
/// </summary>
public sealed class TestServices : IDisposable
{
    public TestServices()
    {
        Folder = Directory.CreateTempSubdirectory("teldanor-test-").FullName;
        var services = ProgramServices.Configure();
        // Applied after the program's own options, so this connection string wins.
        services.ConfigureDbContext<TeldaNorDbContext>(options =>
            options.UseSqlite("Data Source=" + Path.Combine(Folder, "teldanor.db") + ";Pooling=False"));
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
