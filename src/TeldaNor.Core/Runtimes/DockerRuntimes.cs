using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Runtimes;

/// <summary>
/// The fixed catalog of images TeldaNor builds and runs scripts in. The tags are looked up by
/// name at run time, so changing one orphans images users already built.
/// </summary>
public static class DockerRuntimes
{
    public static IReadOnlyList<DockerRuntimeSpec> Catalog { get; } =
    [
        new("Python", "teldanor/python:latest", "python", "python:3.12-slim", ScriptType.Python, "python3", "{scriptFile}"),
        new("PowerShell", "teldanor/powershell:latest", "powershell", "mcr.microsoft.com/powershell:latest", ScriptType.PowerShell, "pwsh", "-NoProfile -File {scriptFile}"),
        new("Shell", "teldanor/shell:latest", "shell", "debian:bookworm-slim", ScriptType.Bash, "bash", "{scriptFile}"),
    ];

    /// <summary>Case-insensitive, as docker image references are in the local listing.</summary>
    public static DockerRuntimeSpec? TryGetSpec(string image)
    {
        var wanted = image?.Trim();
        return Catalog.FirstOrDefault(spec => string.Equals(spec.Image, wanted, StringComparison.OrdinalIgnoreCase));
    }
}
