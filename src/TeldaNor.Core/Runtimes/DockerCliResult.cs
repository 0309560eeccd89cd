namespace TeldaNor.Core.Runtimes;

/// <summary>
/// The outcome of one docker CLI call. Output is stdout alone, for parsing; CombinedOutput
/// adds stderr, for the log shown to the user.
/// </summary>
public sealed class DockerCliResult
{
    public bool Succeeded { get; init; }

    public string Output { get; init; } = string.Empty;

    public string CombinedOutput { get; init; } = string.Empty;

    /// <summary>
    /// The docker executable could not be started at all, which tells "not installed" apart
    /// from "daemon not running".
    /// </summary>
    public bool CliNotFound { get; init; }
}
