/*
 * Manages a three-level catalog of teams, libraries and notebooks through EF Core, and creates a
 * Personal team with a General library and General notebook the first time a read or library
 * creation needs them. Each call gets a short-lived context from the factory, and read results are
 * turned into tree records sorted by name at every level. Create, rename and delete methods tell
 * the optional change notifier only after their writes succeed. Deletes bypass change tracking and
 * run raw SQL, removing scripts first, then notebooks, then libraries, then the team, so children
 * are gone before their parents.
 */
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Scripts;
using TeldaNor.Data;
using Microsoft.EntityFrameworkCore;

namespace TeldaNor.Services.Catalog;

public class CatalogService : ICatalogService
{
    private readonly IDbContextFactory<TeldaNorDbContext> _contextFactory;
    /// <summary>
    /// Optional; when it is null, NotifyChanged does nothing, so the service works without anyone
    /// listening for changes.
    /// </summary>
    private readonly ICatalogChangeNotifier? _changes;

    public CatalogService(
        IDbContextFactory<TeldaNorDbContext> contextFactory,
        ICatalogChangeNotifier? changes = null)
    {
        _contextFactory = contextFactory;
        _changes = changes;
    }
    public async Task EnsureDefaultsAsync()
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        // Only the team flag is checked. Once any default team exists, a missing default library
        // or notebook is not recreated, and the method returns without writing.
        if (await db.Teams.AnyAsync(item => item.IsDefault))
        {
            return;
        }

        var now = DateTime.UtcNow;
        var team = new Team
        {
            Id = DefaultCatalog.TeamId,
            Name = "Personal",
            IsDefault = true,
            CreatedAt = now
        };
        var library = new Library
        {
            Id = DefaultCatalog.LibraryId,
            TeamId = team.Id,
            Name = "General",
            IsDefault = true,
            CreatedAt = now
        };
        var notebook = new Notebook
        {
            Id = DefaultCatalog.NotebookId,
            LibraryId = library.Id,
            Name = "General",
            IsDefault = true,
            CreatedAt = now
        };

        // All three rows are saved in one SaveChangesAsync, so a partial default set is not
        // written by this call.
        db.Teams.Add(team);
        db.Libraries.Add(library);
        db.Notebooks.Add(notebook);
        await db.SaveChangesAsync();
    }

    public async Task<Notebook> GetDefaultNotebookAsync()
    {
        await EnsureDefaultsAsync();
        await using var db = await _contextFactory.CreateDbContextAsync();
        // The query is only composed here, so each FirstOrDefaultAsync below runs separately with
        // the same includes. AsNoTracking is used because the returned notebook is never saved
        // through this context.
        var notebooks = db.Notebooks
            .AsNoTracking()
            .Include(item => item.Library)
            .ThenInclude(item => item.Team);
        // If no notebook is flagged as default (for example, after the default notebook was
        // deleted), the oldest notebook by CreatedAt is used instead. The exception is reached
        // only when the Notebooks table is empty.
        var notebook = await notebooks.FirstOrDefaultAsync(item => item.IsDefault)
            ?? await notebooks.OrderBy(item => item.CreatedAt).FirstOrDefaultAsync();
        return notebook ?? throw new InvalidOperationException("Create a notebook before adding a script.");
    }
    public async Task<IReadOnlyList<TeamTree>> ListTreeAsync()
    {
        await EnsureDefaultsAsync();
        await using var db = await _contextFactory.CreateDbContextAsync();
        // Teams are sorted by name in the query. ToTeamTree then sorts libraries and notebooks by
        // name in memory, using the navigations filled by these includes.
        var teams = await db.Teams
            .AsNoTracking()
            .Include(item => item.Libraries)
            .ThenInclude(item => item.Notebooks)
            .OrderBy(item => item.Name)
            .ToListAsync();

        return teams.Select(ToTeamTree).ToList();
    }

    public async Task<IReadOnlyList<NotebookPickerItem>> ListNotebookPickersAsync()
    {
        var teams = await ListTreeAsync();
        // Flattens the tree in the tree's own order into one entry per notebook. For the defaults,
        // the label reads "Personal / General / General".
        return teams.SelectMany(team =>
                team.Libraries.SelectMany(library =>
                    library.Notebooks.Select(notebook => new NotebookPickerItem
                    {
                        Id = notebook.Id,
                        LibraryId = library.Id,
                        TeamId = team.Id,
                        Label = $"{team.Name} / {library.Name} / {notebook.Name}"
                    })))
            .ToList();
    }

    public async Task<TeamTree> CreateTeamAsync(string name, Guid? id = null, bool isCloud = false)
    {
        var trimmed = RequireName(name);
        await using var db = await _contextFactory.CreateDbContextAsync();
        // The name check runs before the id checks, so a duplicate name is reported even when the
        // id is also bad.
        await EnsureTeamNameAvailableAsync(db, trimmed);

        // Passing an id lets a caller create a team under a known Guid. Without one, a new Guid is
        // generated.
        var teamId = id ?? Guid.NewGuid();
        if (teamId == DefaultCatalog.TeamId)
        {
            throw new InvalidOperationException("That id is reserved for the Personal team.");
        }

        // FindByIdAsync loads every team and matches in memory.
        var existing = await FindByIdAsync(db.Teams, teamId, item => item.Id);
        if (existing is not null)
        {
            throw new InvalidOperationException("A team with that id already exists.");
        }

        var now = DateTime.UtcNow;
        var team = new Team
        {
            Id = teamId,
            Name = trimmed,
            IsCloud = isCloud,
            CreatedAt = now
        };
        // Every new team gets a General library and General notebook that are not flagged as
        // default, so the new team has somewhere to put scripts right away.
        var library = new Library
        {
            Id = Guid.NewGuid(),
            TeamId = team.Id,
            Name = "General",
            CreatedAt = now
        };
        var notebook = new Notebook
        {
            Id = Guid.NewGuid(),
            LibraryId = library.Id,
            Name = "General",
            CreatedAt = now
        };

        db.Teams.Add(team);
        db.Libraries.Add(library);
        db.Notebooks.Add(notebook);
        await db.SaveChangesAsync();
        NotifyChanged();
        // The tree is built from the in-memory entities just saved, not reloaded, so it holds
        // exactly one library and one notebook.
        return ToTeamTree(team, [library], [notebook]);
    }

    public async Task<LibraryTree> CreateLibraryAsync(Guid teamId, string name)
    {
        var trimmed = RequireName(name);
        // Runs before the team lookup so that a caller passing the Personal team id finds it even
        // when the defaults have never been created.
        await EnsureDefaultsAsync();
        await using var db = await _contextFactory.CreateDbContextAsync();
        // Loads all teams and checks membership in memory. The context tracks them, but nothing on
        // them is changed.
        var teams = await db.Teams.ToListAsync();
        if (!teams.Any(item => item.Id == teamId))
        {
            throw new InvalidOperationException("Team was not found.");
        }

        await EnsureLibraryNameAvailableAsync(db, teamId, trimmed);
        var now = DateTime.UtcNow;
        var library = new Library
        {
            Id = Guid.NewGuid(),
            TeamId = teamId,
            Name = trimmed,
            CreatedAt = now
        };
        var notebook = new Notebook
        {
            Id = Guid.NewGuid(),
            LibraryId = library.Id,
            Name = "General",
            CreatedAt = now
        };
        db.Libraries.Add(library);
        db.Notebooks.Add(notebook);
        await db.SaveChangesAsync();
        NotifyChanged();
        return ToLibraryTree(library, [notebook]);
    }

    public async Task<NotebookTree> CreateNotebookAsync(Guid libraryId, string name)
    {
        var trimmed = RequireName(name);
        await using var db = await _contextFactory.CreateDbContextAsync();
        // The library is read untracked because it is used only for its TeamId in the returned
        // tree.
        var library = (await db.Libraries.AsNoTracking().ToListAsync()).FirstOrDefault(item => item.Id == libraryId);
        if (library is null)
        {
            throw new InvalidOperationException("Library was not found.");
        }

        await EnsureNotebookNameAvailableAsync(db, libraryId, trimmed);

        var notebook = new Notebook
        {
            Id = Guid.NewGuid(),
            LibraryId = libraryId,
            Name = trimmed,
            CreatedAt = DateTime.UtcNow
        };
        db.Notebooks.Add(notebook);
        await db.SaveChangesAsync();
        NotifyChanged();
        return ToNotebookTree(notebook, library.TeamId);
    }

    public async Task<TeamTree> RenameTeamAsync(Guid teamId, string name)
    {
        var trimmed = RequireName(name);
        await using var db = await _contextFactory.CreateDbContextAsync();
        // RequireTeamAsync loads tracked rows, so setting Name below marks the team modified and
        // SaveChangesAsync writes it.
        var team = await RequireTeamAsync(db, teamId);
        // Passing teamId as the exception lets a team keep its current name. For example, renaming
        // "Ops" to "Ops" passes the check.
        await EnsureTeamNameAvailableAsync(db, trimmed, teamId);

        team.Name = trimmed;
        await db.SaveChangesAsync();
        NotifyChanged();
        // Libraries and their notebooks are loaded after the save only to build the returned tree.
        // The notifier has already fired by this point.
        await db.Entry(team).Collection(item => item.Libraries).Query().Include(item => item.Notebooks).LoadAsync();
        return ToTeamTree(team);
    }

    public async Task<LibraryTree> RenameLibraryAsync(Guid libraryId, string name)
    {
        var trimmed = RequireName(name);
        await using var db = await _contextFactory.CreateDbContextAsync();
        var library = await RequireLibraryAsync(db, libraryId);
        await EnsureLibraryNameAvailableAsync(db, library.TeamId, trimmed, libraryId);

        library.Name = trimmed;
        await db.SaveChangesAsync();
        NotifyChanged();
        await db.Entry(library).Collection(item => item.Notebooks).LoadAsync();
        return ToLibraryTree(library, library.Notebooks);
    }

    public async Task<NotebookTree> RenameNotebookAsync(Guid notebookId, string name)
    {
        var trimmed = RequireName(name);
        await using var db = await _contextFactory.CreateDbContextAsync();
        var notebook = await RequireNotebookAsync(db, notebookId);
        await EnsureNotebookNameAvailableAsync(db, notebook.LibraryId, trimmed, notebookId);

        notebook.Name = trimmed;
        await db.SaveChangesAsync();
        NotifyChanged();
        // The Library reference is loaded to supply the TeamId that NotebookTree needs, because
        // Notebook itself carries only LibraryId.
        await db.Entry(notebook).Reference(item => item.Library).LoadAsync();
        return ToNotebookTree(notebook, notebook.Library.TeamId);
    }

    public async Task DeleteTeamAsync(Guid teamId)
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        var team = await FindByIdAsync(db.Teams, teamId, item => item.Id)
            ?? throw new InvalidOperationException("Team was not found.");
        // Only the team is protected here. Its libraries are found by filtering all library rows
        // in memory.
        if (team.IsDefault)
        {
            throw new InvalidOperationException("The default team cannot be deleted.");
        }

        var libraries = (await db.Libraries.ToListAsync()).Where(item => item.TeamId == team.Id).ToList();

        await RemoveSubtreeAsync(db, libraries);
        // The team row is deleted last, after RemoveSubtreeAsync has removed its scripts,
        // notebooks and libraries.
        await RemoveByIdAsync(db, "Teams", [team.Id]);
        NotifyChanged();
    }

    public async Task DeleteLibraryAsync(Guid libraryId)
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        var library = await FindByIdAsync(db.Libraries, libraryId, item => item.Id)
            ?? throw new InvalidOperationException("Library was not found.");
        await RemoveSubtreeAsync(db, [library]);
        NotifyChanged();
    }

    public async Task DeleteNotebookAsync(Guid notebookId)
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        var notebook = await FindByIdAsync(db.Notebooks, notebookId, item => item.Id)
            ?? throw new InvalidOperationException("Notebook was not found.");
        // Scripts are matched in memory after loading the whole Scripts table. Those rows become
        // tracked, and RemoveScriptsAsync detaches them after deleting.
        var scripts = (await db.Scripts.ToListAsync()).Where(item => item.NotebookId == notebook.Id).ToList();

        await RemoveScriptsAsync(db, scripts);
        await RemoveByIdAsync(db, "Notebooks", [notebook.Id]);
        NotifyChanged();
    }

    private void NotifyChanged()
    {
        _changes?.NotifyChanged();
    }

    private static TeamTree ToTeamTree(Team team)
    {
        // Relies on Libraries and each library's Notebooks having been loaded. Any that were not
        // loaded contribute nothing to the tree.
        return ToTeamTree(team, team.Libraries, team.Libraries.SelectMany(library => library.Notebooks));
    }

    private static TeamTree ToTeamTree(
        Team team,
        IEnumerable<Library> libraries,
        IEnumerable<Notebook> notebooks)
    {
        // Materialized once because the Where below runs again for every library. A lazy sequence
        // would be re-enumerated each time.
        var notebookList = notebooks.ToList();
        return new TeamTree
        {
            Id = team.Id,
            Name = team.Name,
            IsDefault = team.IsDefault,
            IsCloud = team.IsCloud,
            Libraries = libraries
                .OrderBy(library => library.Name)
                .Select(library => ToLibraryTree(
                    library,
                    notebookList.Where(notebook => notebook.LibraryId == library.Id)))
                .ToList()
        };
    }

    private static LibraryTree ToLibraryTree(Library library, IEnumerable<Notebook> notebooks)
    {
        return new LibraryTree
        {
            Id = library.Id,
            TeamId = library.TeamId,
            Name = library.Name,
            IsDefault = library.IsDefault,
            Notebooks = notebooks
                .OrderBy(notebook => notebook.Name)
                .Select(notebook => ToNotebookTree(notebook, library.TeamId))
                .ToList()
        };
    }

    private static NotebookTree ToNotebookTree(Notebook notebook, Guid teamId)
    {
        return new NotebookTree
        {
            Id = notebook.Id,
            LibraryId = notebook.LibraryId,
            TeamId = teamId,
            Name = notebook.Name,
            IsDefault = notebook.IsDefault
        };
    }

    private static string RequireName(string name)
    {
        // Trimming happens before the emptiness check. For example, "  Ops  " becomes "Ops", while
        // "   " becomes "" and throws.
        var trimmed = name.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            throw new InvalidOperationException("Name is required.");
        }

        return trimmed;
    }

    private static async Task<Team> RequireTeamAsync(TeldaNorDbContext db, Guid teamId)
    {
        return await FindByIdAsync(db.Teams, teamId, item => item.Id)
            ?? throw new InvalidOperationException("Team was not found.");
    }

    private static async Task<Library> RequireLibraryAsync(TeldaNorDbContext db, Guid libraryId)
    {
        return await FindByIdAsync(db.Libraries, libraryId, item => item.Id)
            ?? throw new InvalidOperationException("Library was not found.");
    }

    private static async Task<Notebook> RequireNotebookAsync(TeldaNorDbContext db, Guid notebookId)
    {
        return await FindByIdAsync(db.Notebooks, notebookId, item => item.Id)
            ?? throw new InvalidOperationException("Notebook was not found.");
    }

    /// <summary>
    /// idSelector is a delegate rather than an expression, so the match runs in memory after every
    /// row of the query is loaded. The result is null when nothing matches, and the first match
    /// when several do.
    /// </summary>
    private static async Task<T?> FindByIdAsync<T>(
        IQueryable<T> query,
        Guid id,
        Func<T, Guid> idSelector)
    {
        var items = await query.ToListAsync();
        return items.FirstOrDefault(item => idSelector(item) == id);
    }

    private static async Task EnsureTeamNameAvailableAsync(
        TeldaNorDbContext db,
        string name,
        Guid? exceptId = null)
    {
        // The exact name comparison runs in the database. When exceptId is given, the row with
        // that id is ignored, so renaming a team to its own name passes.
        var exists = exceptId is { } id
            ? await db.Teams.AnyAsync(item => item.Id != id && item.Name == name)
            : await db.Teams.AnyAsync(item => item.Name == name);
        if (exists)
        {
            throw new InvalidOperationException($"A team named '{name}' already exists.");
        }
    }

    private static async Task EnsureLibraryNameAvailableAsync(
        TeldaNorDbContext db,
        Guid teamId,
        string name,
        Guid? exceptId = null)
    {
        // Only rows with the same name are loaded. The team scope and the exception are applied in
        // memory, where the pattern is true when exceptId is null and otherwise requires a
        // different id.
        var libraries = await db.Libraries.Where(item => item.Name == name).ToListAsync();
        var exists = libraries.Any(item =>
            item.TeamId == teamId
            && (exceptId is not { } id || item.Id != id));
        if (exists)
        {
            throw new InvalidOperationException($"A library named '{name}' already exists in this team.");
        }
    }

    private static async Task EnsureNotebookNameAvailableAsync(
        TeldaNorDbContext db,
        Guid libraryId,
        string name,
        Guid? exceptId = null)
    {
        // Follows the same pattern as the library check, scoped to one library. A notebook with
        // the same name in another library does not count as a clash.
        var notebooks = await db.Notebooks.Where(item => item.Name == name).ToListAsync();
        var exists = notebooks.Any(item =>
            item.LibraryId == libraryId
            && (exceptId is not { } id || item.Id != id));
        if (exists)
        {
            throw new InvalidOperationException($"A notebook named '{name}' already exists in this library.");
        }
    }

    private static async Task RemoveSubtreeAsync(TeldaNorDbContext db, IReadOnlyList<Library> libraries)
    {
        // Hash sets give constant-time membership tests while filtering the fully loaded Notebooks
        // and Scripts tables.
        var libraryIds = libraries.Select(library => library.Id).ToHashSet();
        var notebooks = (await db.Notebooks.ToListAsync())
            .Where(notebook => libraryIds.Contains(notebook.LibraryId))
            .ToList();
        var notebookIds = notebooks.Select(notebook => notebook.Id).ToHashSet();
        var scripts = (await db.Scripts.ToListAsync())
            .Where(script => notebookIds.Contains(script.NotebookId))
            .ToList();

        // The order is scripts, then notebooks, then libraries, so each parent row is deleted only
        // after the rows that reference it.
        await RemoveScriptsAsync(db, scripts);
        await RemoveByIdAsync(db, "Notebooks", notebooks.Select(notebook => notebook.Id));
        await RemoveByIdAsync(db, "Libraries", libraries.Select(library => library.Id));
    }

    private static async Task RemoveScriptsAsync(
        TeldaNorDbContext db,
        IEnumerable<Script> scripts)
    {
        var scriptList = scripts.ToList();
        // An empty input returns early and runs no SQL.
        if (scriptList.Count == 0)
        {
            return;
        }

        foreach (var script in scriptList)
        {
            // The Guid is lowercased and compared against lower(Id), so the match does not depend
            // on the letter case of the stored id text. ExecuteSqlInterpolatedAsync sends the key
            // as a parameter.
            var key = script.Id.ToString().ToLowerInvariant();
            // CurrentVersionId is set to NULL before the delete, so the row no longer points at a
            // current version when it is removed.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE Scripts SET CurrentVersionId = NULL WHERE lower(Id) = {key}");
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"DELETE FROM Scripts WHERE lower(Id) = {key}");
            // The row is gone from the database, so it is detached to keep the context from
            // tracking an entity that no longer exists.
            db.Entry(script).State = EntityState.Detached;
        }
    }

    private static async Task RemoveByIdAsync(TeldaNorDbContext db, string table, IEnumerable<Guid> ids)
    {
        foreach (var id in ids)
        {
            var key = id.ToString().ToLowerInvariant();
            // Table names cannot be SQL parameters, so each allowed table has its own literal
            // statement, and only the id is parameterized. An unknown table throws on the first
            // id; an empty id list runs nothing and never reaches the throw.
            FormattableString sql = table switch
            {
                "Teams" => $"DELETE FROM Teams WHERE lower(Id) = {key}",
                "Libraries" => $"DELETE FROM Libraries WHERE lower(Id) = {key}",
                "Notebooks" => $"DELETE FROM Notebooks WHERE lower(Id) = {key}",
                _ => throw new InvalidOperationException($"Cannot delete from '{table}'.")
            };
            await db.Database.ExecuteSqlInterpolatedAsync(sql);
        }
    }
}
