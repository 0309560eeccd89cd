using TeldaNor.Core.Runtimes;
using TeldaNor.Data;
using Microsoft.EntityFrameworkCore;

namespace TeldaNor.Services.Runtimes;

/// <summary>
/// Stores configured runtimes in the Runtimes table, so a script version can pin one by id and a
/// run finds it again.
/// </summary>
public sealed class RuntimeService : IRuntimeService
{
    private readonly IDbContextFactory<TeldaNorDbContext> _contextFactory;

    public RuntimeService(IDbContextFactory<TeldaNorDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<List<Runtime>> ListAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.Runtimes.AsNoTracking().OrderBy(runtime => runtime.Name).ToListAsync();
    }

    public async Task<Runtime?> GetByIdAsync(Guid id)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.Runtimes.AsNoTracking().FirstOrDefaultAsync(runtime => runtime.Id == id);
    }

    /// <summary>
    /// A new runtime gets its id when it has none and both timestamps, so callers pass only the
    /// launch settings.
    /// </summary>
    public async Task<Runtime> CreateAsync(Runtime runtime)
    {
        var now = DateTime.UtcNow;
        if (runtime.Id == Guid.Empty)
            runtime.Id = Guid.NewGuid();
        runtime.CreatedAt = now;
        runtime.UpdatedAt = now;

        await using var context = await _contextFactory.CreateDbContextAsync();
        context.Runtimes.Add(runtime);
        await context.SaveChangesAsync();
        return runtime;
    }

    public async Task UpdateAsync(Runtime runtime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var existing = await context.Runtimes.FirstOrDefaultAsync(item => item.Id == runtime.Id)
                       ?? throw new InvalidOperationException("Runtime was not found.");

        existing.Name = runtime.Name;
        existing.Type = runtime.Type;
        existing.Command = runtime.Command;
        existing.Arguments = runtime.Arguments;
        existing.DockerImage = runtime.DockerImage;
        existing.UpdatedAt = DateTime.UtcNow;
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// An unknown id is ignored, like the other deletes of this layer.
    /// </summary>
    public async Task DeleteAsync(Guid id)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var existing = await context.Runtimes.FirstOrDefaultAsync(item => item.Id == id);
        if (existing is null)
            return;

        context.Runtimes.Remove(existing);
        await context.SaveChangesAsync();
    }
}
