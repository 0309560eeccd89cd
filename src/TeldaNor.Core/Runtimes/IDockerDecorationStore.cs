namespace TeldaNor.Core.Runtimes;

/// <summary>
/// User-chosen Docker image decorations per image.
/// </summary>
public interface IDockerDecorationStore
{
    /// <summary>
    /// Maps image name to the saved decoration selection.
    /// </summary>
    Task<IReadOnlyDictionary<string, DockerDecorationSelection>> ListAsync(CancellationToken cancellationToken = default);

    Task SetAsync(string image, DockerDecorationSelection selection, CancellationToken cancellationToken = default);
}
