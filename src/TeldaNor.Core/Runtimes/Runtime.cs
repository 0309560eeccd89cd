using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Runtimes;

/// <summary>
/// How a script is started: a local command, or a command inside a Docker image. Stored so a
/// script version can pin the runtime it was written for.
/// </summary>
public class Runtime
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public RuntimeType Type { get; set; }

    public string? Command { get; set; }

    /// <summary>
    /// May hold the token <c>{scriptFile}</c>; without it the script path is appended.
    /// </summary>
    public string? Arguments { get; set; }

    /// <summary>
    /// Only used when <see cref="Type"/> is <see cref="RuntimeType.Docker"/>.
    /// </summary>
    public string? DockerImage { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
