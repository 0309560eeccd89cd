/*
 * Stores string settings by key in the database. Each call opens and disposes its own context from
 * the factory, so calls share no tracked state. A missing key reads as null, and a write inserts
 * the row or updates it in place.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TeldaNor.Core.Preferences;
using TeldaNor.Data;
using Microsoft.EntityFrameworkCore;

namespace TeldaNor.Services.Preferences;

public sealed class AppSettingsStore : IAppSettingsStore
{
    private readonly IDbContextFactory<TeldaNorDbContext> _contextFactory;

    public AppSettingsStore(IDbContextFactory<TeldaNorDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // No tracking is needed because the row is only read; a null row and a stored null value
        // both give null.
        var row = await context.AppSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Key == key, cancellationToken);
        return row?.Value;
    }

    public async Task SetAsync(string key, string? value, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // This query is tracked so that the assignment to Value in the else branch is picked up by
        // SaveChangesAsync.
        var row = await context.AppSettings
            .FirstOrDefaultAsync(item => item.Key == key, cancellationToken);
        if (row is null)
            context.AppSettings.Add(new AppSetting { Key = key, Value = value });
        else
            row.Value = value;
        // One save commits either the new row or the changed value.
        await context.SaveChangesAsync(cancellationToken);
    }
}
