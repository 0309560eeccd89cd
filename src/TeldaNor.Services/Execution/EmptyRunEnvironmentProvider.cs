/*
 * Returns options that carry only the requested script type, ignoring the target and any request,
 * so nothing from credentials or extra variables reaches the run.
 */
using System.Threading;
using System.Threading.Tasks;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;

namespace TeldaNor.Services.Execution;

/// <summary>
/// Fallback provider that builds options without credentials or extra variables.
/// </summary>
public sealed class EmptyRunEnvironmentProvider : IRunEnvironmentProvider
{
    /// <summary>
    /// One shared instance is enough, since the provider holds no state.
    /// </summary>
    public static EmptyRunEnvironmentProvider Instance { get; } = new();

    public Task<ScriptExecutionOptions> BuildAsync(
        ScriptType scriptType,
        ExecutionTarget executionTarget,
        RunEnvironmentRequest? request = null,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new ScriptExecutionOptions { ScriptType = scriptType });
    }
}
