/*
 * Declares running script text on a given runtime, with optional execution options and a progress
 * sink for output. A run can be cancelled by its integer id.
 */
using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;
using TeldaNor.Core.Runtimes;

namespace TeldaNor.Core.Executions;

public interface IScriptExecutionService
{
    Task<ScriptRunResult> ExecuteAsync(
        string content,
        Runtime runtime,
        CancellationToken cancellationToken,
        ScriptExecutionOptions? options = null,
        IProgress<string>? outputProgress = null);

    Task CancelAsync(int scriptRunId, CancellationToken cancellationToken);
}
