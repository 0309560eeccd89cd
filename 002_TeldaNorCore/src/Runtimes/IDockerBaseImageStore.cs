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

    /// <summary>
    /// A null or blank base image removes the override, so the image follows the default again.
    /// </summary>
    Task SetAsync(string image, string? baseImage, CancellationToken cancellationToken = default);
}
