/*
 * Runs a piece of script text once and returns everything it produced as one string. RunAsync
 * resolves a runtime for the script type and target, then builds run options from the optional
 * environment request. It then inserts parameters into the content, executes it, and folds the
 * result into either the error text or the output.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Runtimes;
using TeldaNor.Core.Scripts;
using Microsoft.Extensions.Logging;

namespace TeldaNor.Desktop;

/* Responsible for mixing together the following:
 * IRuntimeResolver to resolve runtimes based on type and execution target
 * IRunEnvironmentProvider, to put together the run environment
 * IScriptExecutionService for running the script and capturing stdOut/stdErr
 */
public class QuickRunner
{
    private readonly IScriptExecutionService _scriptExecutionService;
    private readonly ILogger<QuickRunner> _logger;
    private readonly IRuntimeResolver _runtimeResolver;
    private readonly IRunEnvironmentProvider _runEnvironmentProvider;

    public QuickRunner(IScriptExecutionService scriptExecutionService, ILogger<QuickRunner> logger, IRuntimeResolver runtimeResolver, IRunEnvironmentProvider runEnvironmentProvider)
    {
        _scriptExecutionService = scriptExecutionService;
        _logger = logger;
        _runtimeResolver = runtimeResolver;
        _runEnvironmentProvider = runEnvironmentProvider;
    }
    
    // Entry point to be used by the ViewModels.
    public async Task<string> RunAsync(string scriptContent, ScriptType scriptType, ExecutionTarget executionTarget = ExecutionTarget.Local, RunEnvironmentRequest? environment = null, CancellationToken cancellationToken = default, IProgress<string>? outputProgress = null)
    {
        // A null environment passes a null Docker image, leaving the choice to the resolver.
        var runtime = _runtimeResolver.ResolveRuntime(scriptType, executionTarget, environment?.DockerImage);

        // A missing runtime or a blank command ends the run early with a readable message instead
        // of an exception, so callers show it where output normally appears.
        if (runtime is null || string.IsNullOrWhiteSpace(runtime.Command))
            return executionTarget == ExecutionTarget.Docker ? $"{scriptType} cannot be run in Docker yet." : $"No runtime is available for {scriptType}.";

        var options = await _runEnvironmentProvider.BuildAsync(scriptType, executionTarget, environment, cancellationToken);

        // The second result of Prepare is discarded; only the prepared script text is used.
        var preparedScript = ScriptParameters.Prepare(scriptContent, scriptType, environment?.Parameters, out _);

        var result = await _scriptExecutionService.ExecuteAsync(preparedScript, runtime, cancellationToken, options, outputProgress);
        // Any non-blank error text wins even when output exists. For example, Output "ok" with
        // Error "warn" returns "warn". No error and a null Output returns "".
        return string.IsNullOrWhiteSpace(result.Error) ? (result.Output ?? "") : result.Error;
    }
}
