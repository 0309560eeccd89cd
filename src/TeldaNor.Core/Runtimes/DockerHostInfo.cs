namespace TeldaNor.Core.Runtimes;

/// <summary>
/// What the local Docker host is and whether TeldaNor can start it, so the page can offer a
/// start button with the right name.
/// </summary>
public sealed class DockerHostInfo
{
    public bool CanStart { get; init; }

    public string StartButtonLabel { get; init; } = "Start Docker";

    /// <summary>e.g. "Docker Desktop" or "Docker Engine", named in the help text.</summary>
    public string ProductName { get; init; } = "Docker";
}
