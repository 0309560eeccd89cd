/*
 * Manages scripts, their numbered versions, saved parameter sets and run history on top of the
 * script repository, and tells the optional change notifier about most catalog edits after they
 * are stored. A run picks the requested version, resolves a runtime, builds environment options
 * and applies parameters to the content. It then executes the result and stores a ScriptRun
 * record. Execution failures and cancellation become a failed result and are still recorded.
 * Errors in the earlier steps propagate, and no run is stored for them.
 */
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Runtimes;
using TeldaNor.Core.Scripts;
using TeldaNor.Services.Execution;

namespace TeldaNor.Services.Scripts;

#pragma warning disable S4487
public class ScriptService : IScriptService
{
    private readonly IScriptRepository _scriptRepository;
    private readonly IScriptExecutionService _scriptExecutionService;
    private readonly IRuntimeResolver _runtimeResolver;
    private readonly IRuntimeService _runtimeService;
    private readonly ICatalogService _catalogService;
    private readonly IRunEnvironmentProvider _runEnvironmentProvider;
    /// <summary>
    /// Optional; when no notifier is supplied, NotifyChanged does nothing.
    /// </summary>
    private readonly ICatalogChangeNotifier? _changes;

    public ScriptService(
        IScriptRepository scriptRepository,
        IScriptExecutionService scriptExecutionService,
        IRuntimeResolver runtimeResolver,
        IRuntimeService runtimeService,
        ICatalogService catalogService,
        IRunEnvironmentProvider? runEnvironmentProvider = null,
        ICatalogChangeNotifier? changes = null)
    {
        _scriptRepository = scriptRepository;
        _scriptExecutionService = scriptExecutionService;
        _runtimeResolver = runtimeResolver;
        _runtimeService = runtimeService;
        _catalogService = catalogService;
        // Falls back to the shared empty provider so RunAsync can always call BuildAsync without a
        // null check.
        _runEnvironmentProvider = runEnvironmentProvider ?? EmptyRunEnvironmentProvider.Instance;
        _changes = changes;
    }

    public async Task<Script?> GetByIdAsync(Guid id) => await _scriptRepository.GetByIdAsync(id);

    public async Task<IEnumerable<Script>> GetAllAsync() => await _scriptRepository.GetAllAsync();

    public async Task<IEnumerable<Script>> GetScriptsAsync() => await _scriptRepository.GetAllAsync();

    public async Task<IEnumerable<ScriptOverview>> ListScriptsAsync(Guid? teamId = null, Guid? libraryId = null, Guid? notebookId = null) => await _scriptRepository.ListScriptsAsync(teamId, libraryId, notebookId);

    public Task<IReadOnlyList<ScriptOverview>> ListRecentScriptsAsync(int limit = 10) => _scriptRepository.ListRecentScriptsAsync(limit);

    public async Task<Script> CreateAsync(NewScriptRequest scriptRequest)
    {
        var now = DateTime.UtcNow;
        var scriptId = Guid.NewGuid();
        var versionId = Guid.NewGuid();
        // The catalog is only queried for the default notebook when the request names none.
        var notebookId = scriptRequest.NotebookId ?? (await _catalogService.GetDefaultNotebookAsync()).Id;

        // A new script starts with version 1 as its current version, sharing one timestamp for
        // creation and last update.
        var script = new Script
        {
            Id = scriptId,
            NotebookId = notebookId,
            Name = scriptRequest.Name,
            Description = scriptRequest.Description,
            Type = scriptRequest.ScriptType,
            CreatedAt = now,
            LastUpdatedAt = now,
            Tags = scriptRequest.Tags,
            CurrentVersion = new ScriptVersion
            {
                Id = versionId,
                ScriptId = scriptId,
                VersionNumber = 1,
                Content = scriptRequest.Content,
                ParametersJson = scriptRequest.ParametersJson,
                IsRunnable = true,
                CreatedAt = now
            }
        };

        await _scriptRepository.AddScriptAsync(script);
        NotifyChanged();
        return script;
    }

    public async Task UpdateAsync(UpdateScriptRequest request)
    {
        // A missing script raises a plain Exception here, not an InvalidOperationException.
        var script = await _scriptRepository.GetByIdAsync(request.Id)
                     ?? throw new Exception("Script not found");

        var now = DateTime.UtcNow;

        // Trim throws if the request name is null.
        script.Name = request.Name.Trim();
        script.Description = request.Description;
        script.Tags = request.Tags;
        script.Type = request.ScriptType;
        script.LastUpdatedAt = now;

        // The new number is one past the highest existing number, so gaps are not reused. For
        // example, versions 1, 2 and 5 give 6, and no versions give 1.
        var nextVersion = script.Versions.Count > 0
            ? script.Versions.Max(v => v.VersionNumber) + 1
            : 1;

        var version = new ScriptVersion
        {
            Id = Guid.NewGuid(),
            ScriptId = script.Id,
            VersionNumber = nextVersion,
            Content = request.Content,
            ParametersJson = request.ParametersJson,
            IsRunnable = true,
            CreatedAt = now
        };

        // The version is stored before the script is updated. Without SetAsDefault it is saved but
        // does not become the current version.
        await _scriptRepository.AddScriptVersionAsync(version);

        if (request.SetAsDefault)
            script.CurrentVersionId = version.Id;

        await _scriptRepository.UpdateScriptAsync(script);
        NotifyChanged();
    }

    public async Task MoveAsync(Guid scriptId, Guid notebookId)
    {
        var script = await _scriptRepository.GetByIdAsync(scriptId)
                     ?? throw new Exception("Script not found");

        // Moving to the notebook the script is already in returns early, without a catalog lookup
        // or notification.
        if (script.NotebookId == notebookId)
            return;

        // The target must appear among the notebook pickers. All is true on an empty list, so with
        // no notebooks every move throws.
        var notebooks = await _catalogService.ListNotebookPickersAsync();
        if (notebooks.All(item => item.Id != notebookId))
            throw new InvalidOperationException("Notebook was not found.");

        await _scriptRepository.MoveScriptAsync(scriptId, notebookId);
        NotifyChanged();
    }

    public async Task SetCurrentVersionAsync(Guid scriptId, int versionNumber)
    {
        var script = await _scriptRepository.GetByIdAsync(scriptId)
                     ?? throw new Exception("Script not found");

        // Looks in Versions first, then accepts CurrentVersion if its number matches. This covers
        // a null Versions collection or one that lacks the current version.
        var version = script.Versions?.FirstOrDefault(v => v.VersionNumber == versionNumber)
                      ?? (script.CurrentVersion?.VersionNumber == versionNumber ? script.CurrentVersion : null)
                      ?? throw new InvalidOperationException($"Script version {versionNumber} was not found.");

        script.CurrentVersionId = version.Id;
        script.LastUpdatedAt = DateTime.UtcNow;

        await _scriptRepository.UpdateScriptAsync(script);
        NotifyChanged();
    }

    public async Task DeleteVersionAsync(Guid scriptId, int versionNumber)
    {
        // No existence check happens here; what happens for an unknown script or version is left
        // to the repository.
        await _scriptRepository.DeleteScriptVersionAsync(scriptId, versionNumber);
        NotifyChanged();
    }

    public async Task DeleteAsync(Guid id)
    {
        // The script is loaded only so that an unknown id throws before the delete is attempted.
        var script = await _scriptRepository.GetByIdAsync(id)
                     ?? throw new Exception("Script not found");

        await _scriptRepository.DeleteScriptAsync(id);
        NotifyChanged();
    }

    public async Task RestoreAsync(Guid id)
    {
        // Restore and permanent delete pass straight through without loading the script first.
        await _scriptRepository.RestoreScriptAsync(id);
        NotifyChanged();
    }

    public async Task PermanentlyDeleteAsync(Guid id)
    {
        await _scriptRepository.PermanentlyDeleteScriptAsync(id);
        NotifyChanged();
    }

    public Task<IReadOnlyList<ScriptOverview>> ListDeletedScriptsAsync() => _scriptRepository.ListDeletedScriptsAsync();

    public async Task<ScriptRunResult> RunAsync(
        Script script,
        int versionNumber,
        ExecutionTarget executionTarget = ExecutionTarget.Local,
        RunEnvironmentRequest? environment = null,
        CancellationToken cancel = default,
        IProgress<string>? outputProgress = null,
        ScriptRunOrigin origin = ScriptRunOrigin.Manual,
        string? scheduleName = null)
    {
        // Uses the same version lookup as SetCurrentVersionAsync, so an unknown number throws
        // before anything is resolved or recorded.
        var version = script.Versions?.FirstOrDefault(v => v.VersionNumber == versionNumber)
                      ?? (script.CurrentVersion?.VersionNumber == versionNumber ? script.CurrentVersion : null)
                      ?? throw new InvalidOperationException($"Script version {versionNumber} was not found.");

        // Runtime resolution, option building and parameter preparation all happen outside the try
        // block. Their exceptions reach the caller and leave no run record.
        var runtime = await ResolveRuntimeAsync(script, version, executionTarget, environment);

        var options = await _runEnvironmentProvider.BuildAsync(
            script.Type,
            executionTarget,
            environment,
            cancel);

        // The values resolved here are the ones stored as the run's ParametersJson, alongside the
        // final substituted content.
        var finalContent = ScriptParameters.Prepare(
            version.Content,
            script.Type,
            environment?.Parameters,
            out var resolvedValues);

        var startedAt = DateTime.UtcNow;
        ScriptRunResult result;
        // Execution errors are turned into a result with ExitCode -1. The cancellation text is
        // what StatusFrom later maps to Cancelled, and any other exception message maps to Failed.
        try
        {
            result = await _scriptExecutionService.ExecuteAsync(
                finalContent,
                runtime,
                cancel,
                options,
                outputProgress);
        }
        catch (OperationCanceledException)
        {
            result = new ScriptRunResult
            {
                ExitCode = -1,
                Error = "Execution cancelled"
            };
        }
        catch (Exception ex)
        {
            result = new ScriptRunResult
            {
                ExitCode = -1,
                Error = ex.Message
            };
        }

        // The run record copies runtime, parameter and timing details. Its Result is a new object
        // with its own Id and ScriptRunId, and that persisted copy is what the method returns.
        var runId = Guid.NewGuid();
        var scriptRun = new ScriptRun
        {
            Id = runId,
            ScriptId = script.Id,
            ScriptVersionId = version.Id,
            VersionNumber = version.VersionNumber,
            VersionName = version.VersionName,
            Status = StatusFrom(result),
            ExecutionTarget = executionTarget,
            Origin = origin,
            ScheduleName = origin == ScriptRunOrigin.Scheduled
                ? (string.IsNullOrWhiteSpace(scheduleName) ? null : scheduleName.Trim())
                : null,
            RuntimeName = runtime.Name,
            DockerImage = runtime.DockerImage,
            ParametersJson = ScriptParameters.ToJson(resolvedValues),
            ParameterSetName = environment?.ParameterSetName,
            FinalScriptContent = finalContent,
            StartedAt = startedAt,
            FinishedAt = DateTime.UtcNow,
            ExitCode = result.ExitCode,
            Result = new ScriptRunResult
            {
                Id = Guid.NewGuid(),
                ScriptRunId = runId,
                ExitCode = result.ExitCode,
                Output = result.Output,
                Error = result.Error
            }
        };

        // Storing the run does not raise a change notification, and the cancellation token is not
        // passed on.
        await _scriptRepository.AddScriptRunAsync(scriptRun);
        return scriptRun.Result;
    }

    /// <summary>
    /// For Docker, the resolver is asked for the requested image and the result must carry a
    /// DockerImage. Otherwise the version's pinned runtime is used, or else the default runtime for
    /// the script type. Either way the runtime must have a Command.
    /// </summary>
    private async Task<Runtime> ResolveRuntimeAsync(
        Script script,
        ScriptVersion version,
        ExecutionTarget executionTarget,
        RunEnvironmentRequest? environment)
    {
        Runtime? runtime;
        if (executionTarget == ExecutionTarget.Docker)
        {
            runtime = _runtimeResolver.ResolveRuntime(script.Type, ExecutionTarget.Docker, environment?.DockerImage);
            if (runtime is null || string.IsNullOrWhiteSpace(runtime.DockerImage))
                throw new InvalidOperationException($"{script.Type} cannot be run in Docker yet.");
        }
        else
        {
            runtime = version.RuntimeId is { } runtimeId
                ? await _runtimeService.GetByIdAsync(runtimeId)
                : await _runtimeResolver.ResolveDefaultRuntimeAsync(script.Type);
        }

        if (runtime is null || string.IsNullOrWhiteSpace(runtime.Command))
            throw new InvalidOperationException($"No runtime is available for {script.Type}.");

        return runtime;
    }

    public Task<IReadOnlyList<ScriptRun>> ListRunsAsync(Guid scriptId) => _scriptRepository.ListScriptRunsAsync(scriptId);

    /// <summary>
    /// Deleting and clearing runs do not notify the change listener.
    /// </summary>
    public Task DeleteRunAsync(Guid scriptId, Guid runId) => _scriptRepository.DeleteScriptRunAsync(scriptId, runId);

    public Task ClearRunsAsync(Guid scriptId) => _scriptRepository.ClearScriptRunsAsync(scriptId);

    public Task<IReadOnlyList<ScriptParameterSet>> ListParameterSetsAsync(Guid scriptId) =>
        _scriptRepository.ListParameterSetsAsync(scriptId);

    public async Task<ScriptParameterSet> SaveParameterSetAsync(
        Guid scriptId,
        string name,
        IReadOnlyList<ScriptParameterValue> values)
    {
        // The name is normalized first; the normalizer's error message is what gets thrown.
        if (!ScriptParameters.TryNormalizeSetName(name, out var setName, out var error))
            throw new InvalidOperationException(error);

        // The script is loaded only to confirm it exists.
        var script = await _scriptRepository.GetByIdAsync(scriptId)
                     ?? throw new InvalidOperationException("Script not found");

        var now = DateTime.UtcNow;
        // A null serialization is stored as an empty JSON object.
        var json = ScriptParameters.ToJson(values) ?? "{}";

        // Set names match without regard to case. Saving "prod" over an existing "Prod" updates
        // that set and renames it to "prod".
        var existing = (await _scriptRepository.ListParameterSetsAsync(scriptId))
            .FirstOrDefault(set => string.Equals(set.Name, setName, StringComparison.OrdinalIgnoreCase));

        if (existing is null)
        {
            var set = new ScriptParameterSet
            {
                Id = Guid.NewGuid(),
                ScriptId = scriptId,
                Name = setName,
                ValuesJson = json,
                CreatedAt = now,
                LastUpdatedAt = now
            };

            await _scriptRepository.AddParameterSetAsync(set);
            NotifyChanged();
            return set;
        }

        existing.Name = setName;
        existing.ValuesJson = json;
        existing.LastUpdatedAt = now;

        await _scriptRepository.UpdateParameterSetAsync(existing);
        NotifyChanged();
        return existing;
    }

    public async Task DeleteParameterSetAsync(Guid scriptId, Guid setId)
    {
        await _scriptRepository.DeleteParameterSetAsync(scriptId, setId);
        NotifyChanged();
    }

    private void NotifyChanged() => _changes?.NotifyChanged();

    /// <summary>
    /// Cancellation is recognized by the exact error text, compared without regard to case, before
    /// the exit code is checked. For example, ExitCode -1 with "Execution cancelled" gives
    /// Cancelled, ExitCode -1 with any other error gives Failed, and ExitCode 0 gives Succeeded.
    /// </summary>
    internal static RunStatus StatusFrom(ScriptRunResult result)
    {
        if (string.Equals(result.Error, "Execution cancelled", StringComparison.OrdinalIgnoreCase))
            return RunStatus.Cancelled;
        if (result.ExitCode != 0)
            return RunStatus.Failed;
        return RunStatus.Succeeded;
    }
}
