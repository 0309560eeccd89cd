namespace TeldaNor.Core.Runtimes;

/// <summary>
/// User overrides of the suggested base image per Docker image.
/// </summary>
public interface IDockerBaseImageStore
{
    /// <summary>
    /// Maps image name to overriding base image; images without an entry use the suggested default.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> ListAsync(CancellationToken cancellationToken = default);

    Task SetAsync(string image, string baseImage, CancellationToken cancellationToken = default);
}
