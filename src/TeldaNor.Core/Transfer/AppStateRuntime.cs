/*
 * Export form of a runtime: its id, name and type, an optional command, arguments and Docker
 * image, and its creation and update times.
 */
using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Transfer;

public sealed class AppStateRuntime
{
    public Guid Id { get; set; }

    public string Name { get; set; } = null!;

    public RuntimeType Type { get; set; }

    public string? Command { get; set; }

    public string? Arguments { get; set; }

    public string? DockerImage { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
