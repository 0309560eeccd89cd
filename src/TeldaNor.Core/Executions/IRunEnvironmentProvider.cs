using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Executions;

/// <summary>
/// Builds the <see cref="ScriptExecutionOptions"/> for one script launch.
/// </summary>
public interface IRunEnvironmentProvider
{
    /// <summary>
    /// A null request builds the default environment for the script type and target.
    /// </summary>
    Task<ScriptExecutionOptions> BuildAsync(
        ScriptType scriptType,
        ExecutionTarget executionTarget,
        RunEnvironmentRequest? request = null,
        CancellationToken cancellationToken = default);
}
