namespace TeldaNor.Core.Runtimes;

/// <summary>
/// The Docker page's snapshot: the daemon's state and every managed image.
/// </summary>
public sealed class DockerImageInventory
{
    public DockerAvailability Availability { get; init; }

    /// <summary>
    /// Computed rather than stored, so it can never disagree with <see cref="Availability"/>.
    /// </summary>
    public bool IsDockerAvailable => Availability == DockerAvailability.Running;

    public bool CanStartDocker { get; init; }

    public string StartButtonLabel { get; init; } = string.Empty;

    public string DockerStatus { get; init; } = string.Empty;

    public string HelpMessage { get; init; } = string.Empty;

    public IReadOnlyList<DockerManagedImage> Images { get; init; } = [];
}
