/*
 * Builds a TeldaNorDbContext on the SQLite provider for EF Core's design-time tooling.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace TeldaNor.Data;

// Used only by `dotnet ef` CLI commands (migrations).
public sealed class TeldaNorDbContextFactory : IDesignTimeDbContextFactory<TeldaNorDbContext>
{
    public TeldaNorDbContext CreateDbContext(string[] args)
    {
        DbContextOptionsBuilder<TeldaNorDbContext> builder = new();
        // An in-memory database is enough here, since the tools read the provider and model, not
        // stored data.
        builder.UseSqlite("Data Source=:memory:");
        return new TeldaNorDbContext(builder.Options);
    }
}
