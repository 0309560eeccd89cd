namespace TeldaNor.Core.Runtimes;

/// <summary>Brings up the local Docker host.</summary>
public interface IDockerHostLauncher
{
    /// <summary>
    /// Snapshot of the host's current state.
    /// </summary>
    DockerHostInfo Inspect();

    /// <summary>
    /// Attempts to start the local Docker host.
    /// </summary>
    Task<DockerImageCommandResult> StartAsync(CancellationToken cancellationToken = default);
}
