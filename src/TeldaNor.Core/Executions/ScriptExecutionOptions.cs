using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Executions;

/// <summary>
/// Everything a launch needs besides the script and its runtime. The lists are never null, because
/// the materializer and the process builder read them without checks.
/// </summary>
public sealed class ScriptExecutionOptions
{
    public ScriptType ScriptType { get; init; }

    public IReadOnlyList<RunEnvironmentVariable> Environment { get; init; } = [];

    /// <summary>Flags placed before the image in <c>docker run</c>, e.g. the credential mount.</summary>
    public IReadOnlyList<string> ExtraDockerArgs { get; init; } = [];

    /// <summary>Files written beside the script before the launch; see <see cref="RunSecretFile"/>.</summary>
    public IReadOnlyList<RunSecretFile> SecretFiles { get; init; } = [];
}
