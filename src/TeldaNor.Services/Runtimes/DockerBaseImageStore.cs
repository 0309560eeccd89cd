using Microsoft.EntityFrameworkCore;
using TeldaNor.Core.Runtimes;
using TeldaNor.Data;

namespace TeldaNor.Services.Runtimes;

/// <summary>
/// Keeps base image overrides in the DockerBaseImageOverrides table, one row per overridden image.
/// </summary>
public sealed class DockerBaseImageStore : IDockerBaseImageStore
{
    private readonly IDbContextFactory<TeldaNorDbContext> _contextFactory;

    public DockerBaseImageStore(IDbContextFactory<TeldaNorDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<IReadOnlyDictionary<string, string>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await context.DockerBaseImageOverrides.AsNoTracking().ToListAsync(cancellationToken);
        // The result looks keys up case-insensitively. Two rows whose images differ only in case
        // make ToDictionary throw ArgumentException.
        return rows.ToDictionary(row => row.Image, row => row.BaseImage, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removing the row for a blank value lets the image follow the catalog default again.
    /// </summary>
    public async Task SetAsync(string image, string? baseImage, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The image is matched the way the database compares strings and is stored as given. Only
        // baseImage is trimmed.
        var row = await context.DockerBaseImageOverrides.FirstOrDefaultAsync(item => item.Image == image, cancellationToken);
        // A blank value with no row present leaves the table unchanged.
        if (string.IsNullOrWhiteSpace(baseImage))
        {
            if (row is not null)
            {
                context.DockerBaseImageOverrides.Remove(row);
            }
        }
        else if (row is null)
        {
            context.DockerBaseImageOverrides.Add(new DockerBaseImageOverride { Image = image, BaseImage = baseImage.Trim() });
        }
        else
        {
            row.BaseImage = baseImage.Trim();
        }

        // Add, update or remove is committed in this single save.
        await context.SaveChangesAsync(cancellationToken);
    }
}
