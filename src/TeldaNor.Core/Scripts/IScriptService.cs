/*
 * Declares script operations: lookup and listing, creating from a request, and running a chosen
 * version on a target. It also covers run history, updating, moving between notebooks, version
 * selection and deletion, and delete, restore and permanent delete. Named parameter sets are
 * managed here too. Most members mirror IScriptRepository, while creation, updating and
 * parameter-set saving take request or value arguments instead of entities.
 */
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;

namespace TeldaNor.Core.Scripts;

public interface IScriptService
{
    Task<Script?> GetByIdAsync(Guid id);

    Task<IEnumerable<Script>> GetAllAsync();

    Task<IEnumerable<ScriptOverview>> ListScriptsAsync(
        Guid? teamId = null,
        Guid? libraryId = null,
        Guid? notebookId = null);

    Task<IReadOnlyList<ScriptOverview>> ListRecentScriptsAsync(int limit = 10);

    Task<Script> CreateAsync(NewScriptRequest request);

    /// <summary>
    /// Runs the version picked by number. The target defaults to Local and origin to Manual;
    /// environment and scheduleName may be null.
    /// </summary>
    Task<ScriptRunResult> RunAsync(
        Script script,
        int versionNumber,
        ExecutionTarget executionTarget = ExecutionTarget.Local,
        RunEnvironmentRequest? environment = null,
        CancellationToken cancel = default,
        IProgress<string>? outputProgress = null,
        ScriptRunOrigin origin = ScriptRunOrigin.Manual,
        string? scheduleName = null);

    Task<IReadOnlyList<ScriptRun>> ListRunsAsync(Guid scriptId);

    Task DeleteRunAsync(Guid scriptId, Guid runId);

    Task ClearRunsAsync(Guid scriptId);

    Task UpdateAsync(UpdateScriptRequest request);

    Task MoveAsync(Guid scriptId, Guid notebookId);

    Task SetCurrentVersionAsync(Guid scriptId, int versionNumber);

    Task DeleteVersionAsync(Guid scriptId, int versionNumber);

    Task DeleteAsync(Guid id);

    Task RestoreAsync(Guid id);

    Task PermanentlyDeleteAsync(Guid id);

    Task<IReadOnlyList<ScriptOverview>> ListDeletedScriptsAsync();

    Task<IReadOnlyList<ScriptParameterSet>> ListParameterSetsAsync(Guid scriptId);

    /// <summary>
    /// Takes a name and values rather than a set object, and returns the saved set.
    /// </summary>
    Task<ScriptParameterSet> SaveParameterSetAsync(Guid scriptId, string name, IReadOnlyList<ScriptParameterValue> values);

    Task DeleteParameterSetAsync(Guid scriptId, Guid setId);
}

/// <summary>
/// Fields a script list can be sorted by.
/// </summary>
public enum ScriptSortField
{
    Name,
    Type,
    LastUpdated,
    Tags,
}
