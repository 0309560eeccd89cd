namespace TeldaNor.Core.Runtimes;

/// <summary>
/// The result of a Docker page action: a one-line message for the status bar and the full log.
/// </summary>
public sealed class DockerImageCommandResult
{
    public bool Succeeded { get; init; }

    public string Message { get; init; } = string.Empty;

    public string Log { get; init; } = string.Empty;
}
