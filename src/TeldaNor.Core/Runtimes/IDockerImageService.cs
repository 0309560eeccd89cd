namespace TeldaNor.Core.Runtimes;

public interface IDockerImageService
{
    /// <summary>
    /// Lists local images together with their build state.
    /// </summary>
    Task<DockerImageInventory> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>Builds one image.</summary>
    Task<DockerImageCommandResult> BuildAsync(string image, CancellationToken cancellationToken = default);

    /// <summary>Builds every image that can be built.</summary>
    Task<DockerImageCommandResult> BuildAllAsync(CancellationToken cancellationToken = default);

    /// <summary>Removes the local build of one image.</summary>
    Task<DockerImageCommandResult> RemoveAsync(string image, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tries to start the Docker daemon when it is installed but stopped.
    /// </summary>
    Task<DockerImageCommandResult> StartDaemonAsync(CancellationToken cancellationToken = default);

    /// <summary>Points an image's base image at a different one.</summary>
    Task<DockerImageCommandResult> SetBaseImageAsync(string image, string baseImage, CancellationToken cancellationToken = default);

    /// <summary>Reverts an image's base image to its default.</summary>
    Task<DockerImageCommandResult> ResetBaseImageAsync(string image, CancellationToken cancellationToken = default);

    /// <summary>Applies the chosen tooling decorations and packages to an image.</summary>
    Task<DockerImageCommandResult> SetDecorationsAsync(string image, IReadOnlyList<string> decoratorIds, string pipPackages, string osPackages, CancellationToken cancellationToken = default);
}
