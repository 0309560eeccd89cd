/*
 * Stores and reads scripts, their versions, runs and saved parameter sets through EF Core. Each
 * method creates its own context from the injected factory and disposes it on return, so no change
 * tracking carries over between calls. Reads use no-tracking queries, and several load a whole
 * table and then filter in memory. Soft delete, restore and permanent delete run raw SQL that
 * matches Id by its lowercase text from GuidKey, while other writes load tracked entities and save
 * them. A script counts as soft-deleted when DeletedAt is set, and ToOverview flattens a script
 * with its notebook, library and team for the list methods.
 */
using TeldaNor.Core.Scripts;
using Microsoft.EntityFrameworkCore;

namespace TeldaNor.Data.Repositories;

/// <summary>
/// EF Core-based script repository.
/// </summary>
public class ScriptRepository : IScriptRepository
{
    /// <summary>
    /// Source of a fresh context for every call; the repository holds no context of its own, so
    /// separate calls never share tracked entities.
    /// </summary>
    private readonly IDbContextFactory<TeldaNorDbContext> _contextFactory;

    public ScriptRepository(IDbContextFactory<TeldaNorDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<Script?> GetByIdAsync(Guid id)
    {
        // Each of these methods owns the context it creates here, and that context is disposed
        // when the method returns.
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Loads every script with its current version and all versions, then picks the match in
        // memory.
        var scripts = await context
            .Scripts
            .AsNoTracking()
            .Include(script => script.CurrentVersion)
            .Include(script => script.Versions)
            .ToListAsync();

        // A soft-deleted script gives null, the same result as an unknown id.
        return scripts.FirstOrDefault(item => item.Id == id && item.DeletedAt is null);
    }

    public async Task<IEnumerable<Script>> GetAllAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Only non-deleted scripts are returned, and Notebook is not included, so these results
        // cannot be passed to ToOverview.
        return await context
            .Scripts
            .AsNoTracking()
            .Where(script => script.DeletedAt == null)
            .ToListAsync();
    }

    public async Task<IEnumerable<ScriptOverview>> ListScriptsAsync(
        Guid? teamId = null,
        Guid? libraryId = null,
        Guid? notebookId = null
    )
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Notebook, Library and Team must be included because ToOverview reads through all three;
        // the name ordering runs in the database.
        var scripts = await context
            .Scripts.AsNoTracking()
            .Where(script => script.DeletedAt == null)
            .Include(script => script.Notebook)
            .ThenInclude(notebook => notebook.Library)
            .ThenInclude(library => library.Team)
            .OrderBy(s => s.Name)
            .ToListAsync();

        // Only one filter applies, checked in this order: notebook, then library, then team.
        // Passing a teamId and a notebookId filters by notebook alone, even when that notebook
        // sits in another team.
        if (notebookId.HasValue)
        {
            scripts = scripts.Where(script => script.NotebookId == notebookId.Value).ToList();
        }
        else if (libraryId.HasValue)
        {
            scripts = scripts
                .Where(script => script.Notebook.LibraryId == libraryId.Value)
                .ToList();
        }
        else if (teamId.HasValue)
        {
            scripts = scripts
                .Where(script => script.Notebook.Library.TeamId == teamId.Value)
                .ToList();
        }

        return scripts.Select(ToOverview).ToList();
    }

    public async Task<IReadOnlyList<ScriptOverview>> ListRecentScriptsAsync(int limit = 10)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var scripts = await context
            .Scripts.AsNoTracking()
            .Where(script => script.DeletedAt == null)
            .Include(script => script.Notebook)
            .ThenInclude(notebook => notebook.Library)
            .ThenInclude(library => library.Team)
            .ToListAsync();

        // Builds a map from script id to that script's latest run start. Only the id and start
        // time are fetched, and grouping happens in memory.
        var lastRuns = (
            await context
                .ScriptRuns.AsNoTracking()
                .Select(run => new { run.ScriptId, run.StartedAt })
                .ToListAsync()
        )
            .GroupBy(run => run.ScriptId)
            .ToDictionary(group => group.Key, group => group.Max(run => run.StartedAt));

        // Sorts by latest activity, then by name ignoring case. A limit below 1, such as 0 or -5,
        // is replaced by 10.
        return scripts
            .Select(script =>
            {
                // A script with no runs leaves lastRun at default(DateTime), which is never later
                // than LastUpdatedAt, so the update time is used.
                lastRuns.TryGetValue(script.Id, out var lastRun);
                var lastActivity = lastRun > script.LastUpdatedAt ? lastRun : script.LastUpdatedAt;

                var overview = ToOverview(script);
                overview.LastActivityAt = lastActivity;

                // A tie counts as an update. For example, updated 10:00 and last run 11:00 gives
                // "Last run" with an activity time of 11:00, but a run at exactly 10:00 gives
                // "Updated".
                overview.LastActivityDisplay =
                    lastRun <= script.LastUpdatedAt
                        ? $"Updated {script.LastUpdatedAt.ToLocalTime():g}"
                        : $"Last run {lastRun.ToLocalTime():g}";

                return overview;
            })
            .OrderByDescending(script => script.LastActivityAt)
            .ThenBy(script => script.Name, StringComparer.OrdinalIgnoreCase)
            .Take(limit < 1 ? 10 : limit)
            .ToList();
    }

    /// <summary>
    /// Saves in three steps: the script without a current version, then a copy of the initial
    /// version pointing at the saved script, then the script's CurrentVersionId. Each reference
    /// therefore points at a row that has already been written.
    /// </summary>
    public async Task AddScriptAsync(Script script)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // The caller's current version is set aside and cleared on the script, so the first save
        // inserts only the script row.
        var initialVersion = script.CurrentVersion;
        script.CurrentVersion = null;
        script.CurrentVersionId = null;

        context.Scripts.Add(script);
        await context.SaveChangesAsync();

        if (initialVersion is not null)
        {
            // A fresh object copies just the scalar fields and sets ScriptId, so it carries none
            // of the caller's navigation properties into this context.
            var versionToAdd = new ScriptVersion
            {
                Id = initialVersion.Id,
                ScriptId = script.Id,
                Content = initialVersion.Content,
                VersionName = initialVersion.VersionName,
                CreatedAt = initialVersion.CreatedAt,
                ChangeNote = initialVersion.ChangeNote,
                IsRunnable = initialVersion.IsRunnable,
                ParametersJson = initialVersion.ParametersJson,
                RuntimeId = initialVersion.RuntimeId,
                VersionNumber = initialVersion.VersionNumber,
            };
            context.ScriptVersions.Add(versionToAdd);
            await context.SaveChangesAsync();

            // The script is still tracked by this context, so this save writes only the updated
            // CurrentVersionId.
            script.CurrentVersionId = versionToAdd.Id;
            await context.SaveChangesAsync();
        }
    }

    public async Task AddScriptVersionAsync(ScriptVersion version)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // The script's current version is left unchanged here, and nothing checks whether
        // VersionNumber is already in use.
        context.ScriptVersions.Add(version);
        await context.SaveChangesAsync();
    }

    public async Task UpdateScriptVersionAsync(ScriptVersion version)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Update attaches the detached version and marks it modified, so every column is written
        // from the object passed in.
        context.ScriptVersions.Update(version);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Throws when the script is missing or soft-deleted, when the version number is not found, or
    /// when it is the script's only version. If the removed version was current, the
    /// highest-numbered remaining version becomes current.
    /// </summary>
    public async Task DeleteScriptVersionAsync(Guid scriptId, int versionNumber)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        var allScripts = await context.Scripts.Include(item => item.Versions).ToListAsync();
        var script = allScripts.FirstOrDefault(item =>
            item.Id == scriptId && item.DeletedAt is null
        );
        if (script is null)
        {
            throw new InvalidOperationException("Script not found");
        }

        var version = script.Versions.FirstOrDefault(item => item.VersionNumber == versionNumber);
        if (version is null)
        {
            throw new InvalidOperationException($"Script version {versionNumber} was not found.");
        }

        // This is reached only after the version was found, so a count below 2 means it is the
        // sole version.
        if (script.Versions.Count < 2)
        {
            throw new InvalidOperationException("A script must keep at least one version.");
        }

        // With versions 1, 2 and 3, deleting current version 3 makes 2 current, while deleting 1
        // leaves 3 current.
        var replacementVersion = script
            .Versions.Where(item => item.Id != version.Id)
            .OrderByDescending(item => item.VersionNumber)
            .First();

        if (script.CurrentVersionId == version.Id)
        {
            script.CurrentVersion = replacementVersion;
            script.CurrentVersionId = replacementVersion.Id;
            // This is saved before the removal so the script no longer points at the version row
            // when that row is deleted.
            await context.SaveChangesAsync();
        }

        // Runs that used the removed version are kept, but their version link is cleared.
        var allRuns = await context.ScriptRuns.ToListAsync();
        var runsToFix = allRuns
            .Where(run => run.ScriptId == script.Id && run.ScriptVersionId == version.Id)
            .ToList();
        foreach (var run in runsToFix)
        {
            run.ScriptVersion = null;
            run.ScriptVersionId = null;
        }

        script.LastUpdatedAt = DateTime.UtcNow;

        context.ScriptVersions.Remove(version);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// The lookup ignores DeletedAt, so a soft-deleted script can still be updated. Scalar fields
    /// are copied onto the tracked entity, and Tags gets its own list.
    /// </summary>
    public async Task UpdateScriptAsync(Script script)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var existing = await context
            .Scripts.Include(s => s.Versions)
            .FirstOrDefaultAsync(s => s.Id == script.Id);
        if (existing is null)
        {
            throw new InvalidOperationException($"Script {script.Id} was not found.");
        }

        existing.Name = script.Name;
        existing.Description = script.Description;
        existing.Tags = script.Tags.ToList();
        existing.Type = script.Type;
        existing.LastUpdatedAt = script.LastUpdatedAt;

        // Versions whose Id is not stored yet are added as fresh copies. Versions already stored
        // are neither changed nor removed by this method.
        var newVersions = script
            .Versions.Where(version => existing.Versions.All(v => v.Id != version.Id))
            .Select(version => new ScriptVersion
            {
                Id = version.Id,
                ScriptId = existing.Id,
                VersionNumber = version.VersionNumber,
                VersionName = version.VersionName,
                Content = version.Content,
                ParametersJson = version.ParametersJson,
                ChangeNote = version.ChangeNote,
                IsRunnable = version.IsRunnable,
                RuntimeId = version.RuntimeId,
                CreatedAt = version.CreatedAt,
            })
            .ToList();

        foreach (var version in newVersions)
        {
            context.ScriptVersions.Add(version);
        }

        await context.SaveChangesAsync();

        // The current version is switched only after the new versions are saved, so it can point
        // at one added just now. A null incoming CurrentVersionId keeps the existing one.
        if (script.CurrentVersionId is not null && existing.CurrentVersionId != script.CurrentVersionId)
        {
            existing.CurrentVersionId = script.CurrentVersionId;
            await context.SaveChangesAsync();
        }
    }

    public async Task MoveScriptAsync(Guid scriptId, Guid notebookId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // The lookup ignores DeletedAt, so a soft-deleted script can be moved as well.
        var existing = await context.Scripts.FirstOrDefaultAsync(script => script.Id == scriptId);
        if (existing is null)
        {
            throw new InvalidOperationException($"Script {scriptId} was not found.");
        }

        // The notebook is only checked for existence; just its Id is used.
        var notebooks = await context.Notebooks.AsNoTracking().ToListAsync();
        var notebook = notebooks.FirstOrDefault(item => item.Id == notebookId);
        if (notebook is null)
        {
            throw new InvalidOperationException("Notebook was not found.");
        }

        // Nothing is saved when the script is already in that notebook.
        if (existing.NotebookId != notebook.Id)
        {
            existing.NotebookId = notebook.Id;
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Soft delete; the interpolated values are sent as SQL parameters. Comparing lower(Id) with
    /// GuidKey matches the row whatever case the stored id text uses.
    /// </summary>
    public async Task DeleteScriptAsync(Guid id)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        var now = DateTime.UtcNow;
        var idText = GuidKey(id);
        // The DeletedAt IS NULL condition keeps the first deletion time on repeat calls, and an
        // unknown id is ignored without error.
        await context.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE Scripts SET DeletedAt = {now} WHERE lower(Id) = {idText} AND DeletedAt IS NULL"
        );
    }

    public async Task RestoreScriptAsync(Guid id)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        var now = DateTime.UtcNow;
        var idText = GuidKey(id);
        // Clears DeletedAt and bumps LastUpdatedAt only for a script that is currently
        // soft-deleted.
        var rows = await context.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE Scripts SET DeletedAt = NULL, LastUpdatedAt = {now} WHERE lower(Id) = {idText} AND DeletedAt IS NOT NULL"
        );
        // Zero rows covers both an unknown id and a script that is not deleted; both throw.
        if (rows == 0)
        {
            throw new InvalidOperationException("Script not found");
        }
    }

    /// <summary>
    /// DeletedAt is not checked, so active scripts are removed too, and no error is raised when no
    /// row matches.
    /// </summary>
    public async Task PermanentlyDeleteScriptAsync(Guid id)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        var key = GuidKey(id);
        // CurrentVersionId is cleared first so the script row no longer refers to a version when
        // it is deleted.
        await context.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE Scripts SET CurrentVersionId = NULL WHERE lower(Id) = {key}"
        );
        await context.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM Scripts WHERE lower(Id) = {key}"
        );
    }

    public async Task<IReadOnlyList<ScriptOverview>> ListDeletedScriptsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var scripts = await context
            .Scripts.AsNoTracking()
            .Where(script => script.DeletedAt != null)
            .Include(script => script.Notebook)
            .ThenInclude(notebook => notebook.Library)
            .ThenInclude(library => library.Team)
            .ToListAsync();

        // The most recently deleted scripts come first, and ties are ordered by name ignoring
        // case.
        return scripts
            .OrderByDescending(script => script.DeletedAt)
            .ThenBy(script => script.Name, StringComparer.OrdinalIgnoreCase)
            .Select(ToOverview)
            .ToList();
    }

    public async Task AddScriptRunAsync(ScriptRun run)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.ScriptRuns.Add(run);
        await context.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<ScriptRun>> ListScriptRunsAsync(Guid scriptId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Runs are returned newest first. ScriptVersion is null for runs whose version was removed
        // by DeleteScriptVersionAsync.
        return await context
            .ScriptRuns.AsNoTracking()
            .Include(run => run.Result)
            .Include(run => run.ScriptVersion)
            .Where(run => run.ScriptId == scriptId)
            .OrderByDescending(run => run.StartedAt)
            .ToListAsync();
    }

    public async Task DeleteScriptRunAsync(Guid scriptId, Guid runId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Result is loaded with the run so the context tracks it when the run is removed.
        var run = await context
            .ScriptRuns.Include(item => item.Result)
            .FirstOrDefaultAsync(item => item.Id == runId);
        // A run that belongs to a different script is left alone without error.
        if (run is not null && run.ScriptId == scriptId)
        {
            context.ScriptRuns.Remove(run);
            await context.SaveChangesAsync();
        }
    }

    public async Task ClearScriptRunsAsync(Guid scriptId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // When the script has no runs, the removal and save change nothing.
        var runs = await context
            .ScriptRuns.Include(item => item.Result)
            .Where(item => item.ScriptId == scriptId)
            .ToListAsync();

        context.ScriptRuns.RemoveRange(runs);
        await context.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<ScriptParameterSet>> ListParameterSetsAsync(Guid scriptId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context
            .ScriptParameterSets.AsNoTracking()
            .Where(set => set.ScriptId == scriptId)
            .OrderBy(set => set.Name)
            .ToListAsync();
    }

    public async Task AddParameterSetAsync(ScriptParameterSet set)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.ScriptParameterSets.Add(set);
        await context.SaveChangesAsync();
    }

    public async Task UpdateParameterSetAsync(ScriptParameterSet set)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Matching on both ids means a set that belongs to another script is reported as not
        // found.
        var existing = await context.ScriptParameterSets.FirstOrDefaultAsync(item =>
            item.Id == set.Id && item.ScriptId == set.ScriptId
        );

        if (existing is null)
        {
            throw new InvalidOperationException("Parameter set was not found.");
        }

        // Only the name, values and timestamp are copied; the set keeps its script and id.
        existing.Name = set.Name;
        existing.ValuesJson = set.ValuesJson;
        existing.LastUpdatedAt = set.LastUpdatedAt;
        await context.SaveChangesAsync();
    }

    public async Task DeleteParameterSetAsync(Guid scriptId, Guid setId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var existing = await context.ScriptParameterSets.FirstOrDefaultAsync(item =>
            item.Id == setId && item.ScriptId == scriptId
        );
        // A missing set is ignored without error.
        if (existing is not null)
        {
            context.ScriptParameterSets.Remove(existing);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Callers must include Notebook, Library and Team, as every list query here does. Last
    /// activity starts as the update time, and ListRecentScriptsAsync overwrites it.
    /// </summary>
    private static ScriptOverview ToOverview(Script script)
    {
        return new ScriptOverview
        {
            Id = script.Id,
            Name = script.Name,
            Type = script.Type,
            Description = script.Description,
            LastUpdatedAt = script.LastUpdatedAt,
            LastActivityAt = script.LastUpdatedAt,
            LastActivityDisplay = $"Updated {script.LastUpdatedAt.ToLocalTime():g}",
            DeletedAt = script.DeletedAt,
            Tags = script.Tags,
            NotebookId = script.NotebookId,
            NotebookName = script.Notebook.Name,
            LibraryId = script.Notebook.LibraryId,
            LibraryName = script.Notebook.Library.Name,
            TeamId = script.Notebook.Library.TeamId,
            TeamName = script.Notebook.Library.Team.Name,
        };
    }

    /// <summary>
    /// Gives the Guid's hyphenated 36-character text in lowercase, for comparing against lower(Id)
    /// in the raw SQL.
    /// </summary>
    private static string GuidKey(Guid id) => id.ToString().ToLowerInvariant();
}
