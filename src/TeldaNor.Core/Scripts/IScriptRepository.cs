/*
 * Declares persistence for scripts and their versions, runs and parameter sets. It covers listing
 * by team, library or notebook, listing recent and deleted scripts, and separate delete, restore
 * and permanent delete calls.
 */
using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Scripts;

public interface IScriptRepository
{
    Task<Script?> GetByIdAsync(Guid id);

    Task<IEnumerable<Script>> GetAllAsync();

    /// <summary>
    /// Each filter is optional and defaults to null.
    /// </summary>
    Task<IEnumerable<ScriptOverview>> ListScriptsAsync(
        Guid? teamId = null,
        Guid? libraryId = null,
        Guid? notebookId = null);

    /// <summary>
    /// Defaults to the ten most recent.
    /// </summary>
    Task<IReadOnlyList<ScriptOverview>> ListRecentScriptsAsync(int limit = 10);

    Task AddScriptAsync(Script script);

    Task UpdateScriptAsync(Script script);

    Task MoveScriptAsync(Guid scriptId, Guid notebookId);

    Task DeleteScriptAsync(Guid id);

    Task RestoreScriptAsync(Guid id);

    Task PermanentlyDeleteScriptAsync(Guid id);

    Task<IReadOnlyList<ScriptOverview>> ListDeletedScriptsAsync();

    Task AddScriptVersionAsync(ScriptVersion version);

    Task UpdateScriptVersionAsync(ScriptVersion version);

    /// <summary>
    /// Versions are addressed by script id plus an integer number, while runs and parameter sets
    /// below use a Guid of their own.
    /// </summary>
    Task DeleteScriptVersionAsync(Guid scriptId, int versionNumber);

    Task AddScriptRunAsync(ScriptRun run);

    Task<IReadOnlyList<ScriptRun>> ListScriptRunsAsync(Guid scriptId);

    Task DeleteScriptRunAsync(Guid scriptId, Guid runId);

    Task ClearScriptRunsAsync(Guid scriptId);

    Task<IReadOnlyList<ScriptParameterSet>> ListParameterSetsAsync(Guid scriptId);

    Task AddParameterSetAsync(ScriptParameterSet set);

    Task UpdateParameterSetAsync(ScriptParameterSet set);

    Task DeleteParameterSetAsync(Guid scriptId, Guid setId);
}
