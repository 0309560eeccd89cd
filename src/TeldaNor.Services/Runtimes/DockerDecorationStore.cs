using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TeldaNor.Core.Runtimes;
using TeldaNor.Data;

namespace TeldaNor.Services.Runtimes;

/// <summary>
/// Keeps decoration selections in the DockerImageDecorations table: decorator ids as a JSON
/// array, packages space-separated.
/// </summary>
public sealed class DockerDecorationStore : IDockerDecorationStore
{
    private readonly IDbContextFactory<TeldaNorDbContext> _contextFactory;

    public DockerDecorationStore(IDbContextFactory<TeldaNorDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<IReadOnlyDictionary<string, DockerDecorationSelection>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await context.DockerImageDecorations.AsNoTracking().ToListAsync(cancellationToken);
        // Two rows whose images differ only in case make ToDictionary throw ArgumentException.
        return rows.ToDictionary(
            row => row.Image,
            row => new DockerDecorationSelection
            {
                DecoratorIds = JsonSerializer.Deserialize<List<string>>(row.DecoratorsJson) ?? [],
                PipPackages = row.PipPackages.Split(' ', StringSplitOptions.RemoveEmptyEntries),
                OsPackages = row.OsPackages.Split(' ', StringSplitOptions.RemoveEmptyEntries),
            },
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An empty selection removes the row, so an image without extras has no entry at all.
    /// </summary>
    public async Task SetAsync(string image, DockerDecorationSelection selection, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.DockerImageDecorations.FirstOrDefaultAsync(item => item.Image == image, cancellationToken);
        // Removing the row keeps ListAsync from returning entries for images without extras.
        if (selection.IsEmpty)
        {
            if (row is not null)
            {
                context.DockerImageDecorations.Remove(row);
            }
        }
        else
        {
            if (row is null)
            {
                row = new DockerImageDecoration { Image = image };
                context.DockerImageDecorations.Add(row);
            }

            // All three columns are rewritten, so a selection replaces the saved one and is never
            // merged with it.
            row.DecoratorsJson = JsonSerializer.Serialize(selection.DecoratorIds);
            // Packages are joined with spaces, so a package name containing a space reads back as
            // two packages.
            row.PipPackages = string.Join(' ', selection.PipPackages);
            row.OsPackages = string.Join(' ', selection.OsPackages);
        }

        await context.SaveChangesAsync(cancellationToken);
    }
}
