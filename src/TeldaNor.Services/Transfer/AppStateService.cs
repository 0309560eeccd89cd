/*
 * Copies the local catalog (teams, libraries, notebooks and scripts with their versions and
 * parameter sets) into an AppStateDocument, optionally with settings, runtimes and Docker options,
 * and writes it as indented JSON. Reading goes the other way: the JSON is checked for format and
 * version, and then the chosen sections are replaced inside one database transaction.
 * ReplaceTeamsAsync is the shared core of every catalog import. It works out which local rows are
 * in scope, deletes the stale scripts, updates or adds rows by id from the top of the tree down,
 * swaps versions and parameter sets, restores each current-version pointer, and then drops the
 * containers left empty. The Personal, single-team and cloud paths rewrite ids or flags on the
 * document before they call it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Cloud;
using TeldaNor.Core.Preferences;
using TeldaNor.Core.Runtimes;
using TeldaNor.Core.Scripts;
using TeldaNor.Core.Transfer;
using TeldaNor.Data;
using Microsoft.EntityFrameworkCore;

namespace TeldaNor.Services.Transfer;

/// <summary>
/// Moves the app state in and out of an <see cref="AppStateDocument"/>. Credentials, run history
/// and the cloud session (user and token) belong to this computer: they are never written out, and an import
/// leaves them in place.
/// </summary>
public sealed class AppStateService : IAppStateService
{
    /// <summary>
    /// The settings CloudSession keeps the signed-in session under; the user and the token go
    /// together, so neither leaves or replaces this computer's session.
    /// </summary>
    private static readonly string[] SessionKeys = ["cloud.sessionToken", "cloud.username"];

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching. WriteAsync uses
    /// these options to write and ReadAsync uses them to deserialize, so a written file reads back
    /// with the same names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Makes the "format" lookup in ReadAsync match any casing of the key, in line with the
    /// case-insensitive deserialization that follows it.
    /// </summary>
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so no tracked
    /// entities carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<TeldaNorDbContext> _contextFactory;
    /// <summary>
    /// Optional, as in CatalogService. A file import notifies it so cloud sync uploads the result;
    /// applying a cloud snapshot does not, because the sync would then start another round.
    /// </summary>
    private readonly ICatalogChangeNotifier? _changes;

    public AppStateService(
        IDbContextFactory<TeldaNorDbContext> contextFactory,
        ICatalogChangeNotifier? changes = null)
    {
        _contextFactory = contextFactory;
        _changes = changes;
    }

    /// <summary>
    /// The filter lets every team through, so this is the only export that carries the whole
    /// catalog along with the options.
    /// </summary>
    public Task<AppStateDocument> ExportAsync(CancellationToken cancellationToken = default)
        => ExportCoreAsync(_ => true, includeOptions: true, cancellationToken);

    /// <summary>
    /// The whole document is built before anything is written, so a failing query leaves the stream
    /// untouched.
    /// </summary>
    public async Task ExportToStreamAsync(Stream stream, CancellationToken cancellationToken = default)
        => await WriteAsync(stream, await ExportAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// Only the default team and its scripts; settings, runtimes and Docker options stay out.
    /// </summary>
    public Task<AppStateDocument> ExportPersonalAsync(CancellationToken cancellationToken = default)
        => ExportCoreAsync(team => team.IsDefault, includeOptions: false, cancellationToken);

    public async Task ExportPersonalToStreamAsync(Stream stream, CancellationToken cancellationToken = default)
        => await WriteAsync(stream, await ExportPersonalAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// The filter is an exact id match, so the document holds at most one team.
    /// </summary>
    public async Task<AppStateDocument> ExportTeamAsync(Guid teamId, CancellationToken cancellationToken = default)
    {
        // An unknown id filters out every team, and so every script too; an empty Teams list is
        // the only sign of that, so it is turned into an error.
        var document = await ExportCoreAsync(team => team.Id == teamId, includeOptions: false, cancellationToken);
        return document.Teams.Count > 0 ? document : throw new InvalidOperationException("Team was not found.");
    }

    public async Task ExportTeamToStreamAsync(Guid teamId, Stream stream, CancellationToken cancellationToken = default)
        => await WriteAsync(stream, await ExportTeamAsync(teamId, cancellationToken), cancellationToken);

    public Task<AppStateImportResult> ImportAsync(AppStateDocument document, CancellationToken cancellationToken = default)
        => ImportAsync(document, AppStateImportOptions.AllReplaceable, cancellationToken);

    /// <summary>
    /// Replaces each section the options name and leaves the others as they are. A catalog replace
    /// covers every team: teams missing from the document go, except the Personal team.
    /// </summary>
    public async Task<AppStateImportResult> ImportAsync(
        AppStateDocument document,
        AppStateImportOptions options,
        CancellationToken cancellationToken = default)
    {
        // One context and one transaction cover every section, so a failure in a later section
        // also undoes an earlier catalog replace when the transaction is disposed without a
        // commit.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // Stays at zero counts when the catalog is not replaced, because only ReplaceTeamsAsync
        // fills it.
        var result = new AppStateImportResult();
        if (options.ReplaceCatalog)
        {
            // replaceAllTeams is true, so local teams that the document lacks are deleted as well,
            // except Personal.
            result = await ReplaceTeamsAsync(db, document.Teams, document.Scripts, replaceAllTeams: true, cancellationToken);
        }

        if (options.ReplaceSettings)
        {
            // The session token is neither removed nor taken from the file.
            await db.AppSettings.Where(setting => !SessionKeys.Contains(setting.Key)).ExecuteDeleteAsync(cancellationToken);
            // ExecuteDeleteAsync ran at once against the database, but these adds are only tracked
            // until the save below. The file's session keys are dropped here, so the ones kept
            // above are not duplicated.
            db.AppSettings.AddRange(document.Settings
                .Where(setting => !SessionKeys.Contains(setting.Key))
                .Select(setting => new AppSetting { Key = setting.Key, Value = setting.Value }));
        }

        if (options.ReplaceRuntimes)
        {
            // Runtimes come back under their document ids, so a version's RuntimeId still finds a
            // runtime only when the ids match.
            await db.Runtimes.ExecuteDeleteAsync(cancellationToken);
            db.Runtimes.AddRange(document.Runtimes.Select(runtime => new Runtime
            {
                Id = runtime.Id,
                Name = runtime.Name,
                Type = runtime.Type,
                Command = runtime.Command,
                Arguments = runtime.Arguments,
                DockerImage = runtime.DockerImage,
                CreatedAt = runtime.CreatedAt,
                UpdatedAt = runtime.UpdatedAt
            }));
        }

        if (options.ReplaceDocker)
        {
            // Both Docker tables are emptied first, so the result holds exactly the document's
            // rows.
            await db.DockerBaseImageOverrides.ExecuteDeleteAsync(cancellationToken);
            await db.DockerImageDecorations.ExecuteDeleteAsync(cancellationToken);
            db.DockerBaseImageOverrides.AddRange(document.DockerBaseImages.Select(item => new DockerBaseImageOverride
            {
                Image = item.Image,
                BaseImage = item.BaseImage
            }));
            db.DockerImageDecorations.AddRange(document.DockerDecorations.Select(item => new DockerImageDecoration
            {
                Image = item.Image,
                DecoratorsJson = item.DecoratorsJson,
                PipPackages = item.PipPackages,
                OsPackages = item.OsPackages
            }));
        }

        // Saves the settings, runtimes and Docker rows together. ReplaceTeamsAsync has already
        // saved its own changes inside the same transaction.
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // The notification comes only after the commit, so a listener reads the new catalog.
        // Settings, runtimes and Docker changes alone do not trigger it.
        if (options.ReplaceCatalog)
        {
            _changes?.NotifyChanged();
        }

        return result;
    }

    /// <summary>
    /// Reads and checks the file, then applies it with the default options.
    /// </summary>
    public async Task<AppStateImportResult> ImportFromStreamAsync(Stream stream, CancellationToken cancellationToken = default)
        => await ImportAsync(await ReadAsync(stream, cancellationToken), cancellationToken);

    /// <summary>
    /// Replaces only the Personal team; other teams and every other section stay.
    /// </summary>
    public async Task<AppStateImportResult> ImportPersonalFromStreamAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        // Only the first default team is used. Other teams in the file and every non-catalog
        // section are ignored.
        var document = await ReadAsync(stream, cancellationToken);
        var personal = document.Teams.FirstOrDefault(team => team.IsDefault)
            ?? throw new InvalidOperationException("The file holds no Personal team.");

        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // Nothing is saved here, because ReplaceTeamsAsync calls SaveChangesAsync itself before
        // this commit.
        var result = await ReplacePersonalAsync(db, personal, document.Scripts, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        _changes?.NotifyChanged();
        return result;
    }

    /// <summary>
    /// Adds or replaces the file's team and leaves Personal alone. A cloud team, or a Personal
    /// team, comes in as a new local copy, so neither a later sync nor the import touches the
    /// original.
    /// </summary>
    public async Task<AppStateImportResult> ImportTeamFromStreamAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        // Only the file's first team is taken, whether or not the file holds more.
        var document = await ReadAsync(stream, cancellationToken);
        var team = document.Teams.FirstOrDefault()
            ?? throw new InvalidOperationException("The file holds no team.");
        // The scripts are picked before MakeLocalCopy runs, because that method rewrites notebook
        // ids through a map built from the team. It changes these document objects in place.
        var scripts = ScriptsOf(team, document.Scripts);
        // A plain local team keeps its ids, so importing the same file twice updates the first
        // import rather than adding a second team.
        if (team.IsCloud || team.IsDefault)
        {
            MakeLocalCopy(team, scripts);
        }

        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // replaceAllTeams is false, so only this team's own libraries, notebooks and scripts are
        // in scope.
        var result = await ReplaceTeamsAsync(db, [team], scripts, replaceAllTeams: false, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        _changes?.NotifyChanged();
        return result;
    }

    /// <summary>
    /// Replaces Personal and creates or replaces each cloud team under the server's id. A document
    /// that holds no team yet (nothing uploaded) leaves the local side as it is.
    /// </summary>
    public async Task<AppStateImportResult> ApplyCloudSyncAsync(CloudSyncSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // Counts are added up over Personal and every applied cloud team.
        var teamCount = 0;
        var scriptCount = 0;

        // A snapshot whose Personal part has no default team leaves the local Personal team as it
        // is.
        if (snapshot.Personal.Teams.FirstOrDefault(team => team.IsDefault) is { } personal)
        {
            var applied = await ReplacePersonalAsync(db, personal, snapshot.Personal.Scripts, cancellationToken);
            teamCount += applied.TeamCount;
            scriptCount += applied.ScriptCount;
        }

        foreach (var cloudTeam in snapshot.Teams)
        {
            // A cloud team whose document holds no team yet is skipped.
            if (cloudTeam.Document.Teams.FirstOrDefault() is not { } team)
            {
                continue;
            }

            // The server id makes each sync match the rows written by the previous one. IsDefault
            // is cleared, so a cloud team can never take Personal's place.
            team.Id = cloudTeam.TeamId;
            team.IsCloud = true;
            team.IsDefault = false;
            if (!string.IsNullOrWhiteSpace(cloudTeam.Name))
            {
                team.Name = cloudTeam.Name;
            }

            // The scripts are passed unfiltered; ReplaceTeamsAsync keeps only those in this team's
            // notebooks.
            var applied = await ReplaceTeamsAsync(db, [team], cloudTeam.Document.Scripts, replaceAllTeams: false, cancellationToken);
            teamCount += applied.TeamCount;
            scriptCount += applied.ScriptCount;
        }

        // Only teams present in the snapshot are touched. A local cloud team missing from it
        // stays, because each call runs with replaceAllTeams false.
        await transaction.CommitAsync(cancellationToken);
        return new AppStateImportResult { TeamCount = teamCount, ScriptCount = scriptCount };
    }

    /// <summary>
    /// Builds the document for every export. includeTeam picks the teams, and includeOptions
    /// decides whether the non-catalog sections are added.
    /// </summary>
    private async Task<AppStateDocument> ExportCoreAsync(
        Func<Team, bool> includeTeam,
        bool includeOptions,
        CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // includeTeam is a delegate, not an expression, so it cannot be turned into SQL; all teams
        // are loaded with their libraries and notebooks and filtered in memory.
        var teams = (await db.Teams
                .AsNoTracking()
                .Include(team => team.Libraries)
                .ThenInclude(library => library.Notebooks)
                .ToListAsync(cancellationToken))
            .Where(includeTeam)
            .OrderBy(team => team.Name)
            .ToList();
        // Ids of the notebooks under the chosen teams. Scripts are matched to teams through these,
        // because a script only records its notebook.
        var notebookIds = teams
            .SelectMany(team => team.Libraries)
            .SelectMany(library => library.Notebooks)
            .Select(notebook => notebook.Id)
            .ToHashSet();

        // Soft-deleted scripts are included, so the trash comes along. Runs are never loaded.
        var scripts = (await db.Scripts
                .AsNoTracking()
                .Include(script => script.Versions)
                .Include(script => script.ParameterSets)
                .AsSplitQuery()
                .ToListAsync(cancellationToken))
            .Where(script => notebookIds.Contains(script.NotebookId))
            .OrderBy(script => script.Name)
            .ToList();

        // Sorting teams, libraries, notebooks, versions and sets by name or number keeps repeated
        // exports in the same order.
        var document = new AppStateDocument
        {
            ExportedAt = DateTime.UtcNow,
            Teams = teams.Select(ToDocument).ToList(),
            Scripts = scripts.Select(ToDocument).ToList()
        };
        // Personal and team exports stop here, so their settings, runtimes and Docker sections
        // keep the document's defaults.
        if (!includeOptions)
        {
            return document;
        }

        // Session keys are left out here as well, so an export never carries the signed-in
        // session.
        document.Settings = await db.AppSettings
            .AsNoTracking()
            .Where(setting => !SessionKeys.Contains(setting.Key))
            .OrderBy(setting => setting.Key)
            // A stored null stays null in the file, so the import stores null again.
            .Select(setting => new AppStateSetting { Key = setting.Key, Value = setting.Value! })
            .ToListAsync(cancellationToken);
        // Runtimes and Docker options are exported in full; they are not limited to the runtimes
        // the exported versions name.
        document.Runtimes = await db.Runtimes
            .AsNoTracking()
            .Select(runtime => new AppStateRuntime
            {
                Id = runtime.Id,
                Name = runtime.Name,
                Type = runtime.Type,
                Command = runtime.Command,
                Arguments = runtime.Arguments,
                DockerImage = runtime.DockerImage,
                CreatedAt = runtime.CreatedAt,
                UpdatedAt = runtime.UpdatedAt
            })
            .ToListAsync(cancellationToken);
        document.DockerBaseImages = await db.DockerBaseImageOverrides
            .AsNoTracking()
            .Select(item => new AppStateDockerBaseImage { Image = item.Image, BaseImage = item.BaseImage })
            .ToListAsync(cancellationToken);
        document.DockerDecorations = await db.DockerImageDecorations
            .AsNoTracking()
            .Select(item => new AppStateDockerDecoration
            {
                Image = item.Image,
                DecoratorsJson = item.DecoratorsJson,
                PipPackages = item.PipPackages,
                OsPackages = item.OsPackages
            })
            .ToListAsync(cancellationToken);
        return document;
    }

    /// <summary>
    /// Maps a team with its nested libraries and notebooks. Children come out sorted by name, and a
    /// library carries no team id because the nesting gives it.
    /// </summary>
    private static AppStateTeam ToDocument(Team team) => new()
    {
        Id = team.Id,
        Name = team.Name,
        Description = team.Description,
        IsDefault = team.IsDefault,
        IsCloud = team.IsCloud,
        CreatedAt = team.CreatedAt,
        Libraries = team.Libraries.OrderBy(library => library.Name).Select(library => new AppStateLibrary
        {
            Id = library.Id,
            Name = library.Name,
            Description = library.Description,
            IsDefault = library.IsDefault,
            CreatedAt = library.CreatedAt,
            Notebooks = library.Notebooks.OrderBy(notebook => notebook.Name).Select(notebook => new AppStateNotebook
            {
                Id = notebook.Id,
                Name = notebook.Name,
                Description = notebook.Description,
                IsDefault = notebook.IsDefault,
                CreatedAt = notebook.CreatedAt
            }).ToList()
        }).ToList()
    };

    /// <summary>
    /// Tags are copied into a new list, so the document does not share the entity's collection.
    /// </summary>
    private static AppStateScript ToDocument(Script script) => new()
    {
        Id = script.Id,
        NotebookId = script.NotebookId,
        Name = script.Name,
        Description = script.Description,
        Type = script.Type,
        CurrentVersionId = script.CurrentVersionId,
        Tags = script.Tags.ToList(),
        CreatedAt = script.CreatedAt,
        LastUpdatedAt = script.LastUpdatedAt,
        DeletedAt = script.DeletedAt,
        Versions = script.Versions.OrderBy(version => version.VersionNumber).Select(version => new AppStateScriptVersion
        {
            Id = version.Id,
            VersionNumber = version.VersionNumber,
            VersionName = version.VersionName,
            Content = version.Content,
            IsRunnable = version.IsRunnable,
            ParametersJson = version.ParametersJson,
            ChangeNote = version.ChangeNote,
            RuntimeId = version.RuntimeId,
            CreatedAt = version.CreatedAt
        }).ToList(),
        ParameterSets = script.ParameterSets.OrderBy(set => set.Name).Select(set => new AppStateParameterSet
        {
            Id = set.Id,
            Name = set.Name,
            ValuesJson = set.ValuesJson,
            CreatedAt = set.CreatedAt,
            LastUpdatedAt = set.LastUpdatedAt
        }).ToList()
    };

    /// <summary>
    /// The stream is flushed but left open; the caller owns it and disposes it.
    /// </summary>
    private static async Task WriteAsync(Stream stream, AppStateDocument document, CancellationToken cancellationToken)
    {
        await JsonSerializer.SerializeAsync(stream, document, JsonOptions, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// The format is read from the JSON itself: a document built from a file without one would take
    /// the default name and pass for an export.
    /// </summary>
    private static async Task<AppStateDocument> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Malformed JSON makes the parser throw before any of the checks below.
        var node = await JsonNode.ParseAsync(stream, NodeOptions, cancellationToken: cancellationToken);
        // A root that is not an object, or has no matching "format" value, is refused.
        // Deserializing first would let a missing format fall back to the default name.
        if (node is not JsonObject json || json["format"]?.ToString() != AppStateDocument.FormatName)
        {
            throw new InvalidOperationException("The file is not a TeldaNor state export.");
        }

        // The root has already been shown to be an object, hence the non-null assertion.
        var document = json.Deserialize<AppStateDocument>(JsonOptions)!;
        // The version must match exactly, so a file from an older version is refused just like one
        // from a newer version.
        if (document.Version != AppStateDocument.CurrentVersion)
        {
            throw new InvalidOperationException(
                $"The file has version {document.Version}; this TeldaNor reads version {AppStateDocument.CurrentVersion}.");
        }

        return document;
    }

    /// <summary>
    /// Keeps the scripts whose notebook lies under this team. Scripts of other teams in the same
    /// file are dropped.
    /// </summary>
    private static List<AppStateScript> ScriptsOf(AppStateTeam team, IEnumerable<AppStateScript> scripts)
    {
        var notebookIds = team.Libraries
            .SelectMany(library => library.Notebooks)
            .Select(notebook => notebook.Id)
            .ToHashSet();
        return scripts.Where(script => notebookIds.Contains(script.NotebookId)).ToList();
    }

    /// <summary>
    /// The file's Personal team lands on this computer's Personal team, whatever its id.
    /// </summary>
    private static async Task<AppStateImportResult> ReplacePersonalAsync(
        TeldaNorDbContext db,
        AppStateTeam personal,
        IEnumerable<AppStateScript> scripts,
        CancellationToken cancellationToken)
    {
        // The scripts are filtered against the file's notebook ids, before any id on the team
        // changes.
        var teamScripts = ScriptsOf(personal, scripts);
        var local = await db.Teams.AsNoTracking().FirstOrDefaultAsync(team => team.IsDefault, cancellationToken);
        // With a local Personal team, the file's team takes its id; for example, a file Personal
        // with id A lands on local Personal with id B. Without one, id A is kept and a new
        // Personal team is added.
        personal.Id = local?.Id ?? personal.Id;
        // Personal is always stored as a local team, even when the file marks it as cloud.
        personal.IsCloud = false;
        return await ReplaceTeamsAsync(db, [personal], teamScripts, replaceAllTeams: false, cancellationToken);
    }

    /// <summary>
    /// Gives the team and everything below it new ids, so the copy never meets its original.
    /// </summary>
    private static void MakeLocalCopy(AppStateTeam team, IReadOnlyList<AppStateScript> scripts)
    {
        // Flags are cleared together with the id, so a copy of Personal or of a cloud team becomes
        // an ordinary local team.
        team.Id = Guid.NewGuid();
        team.IsCloud = false;
        team.IsDefault = false;
        // Maps each old notebook id to its new one, so scripts can follow their notebook into the
        // copy.
        var notebookIds = new Dictionary<Guid, Guid>();
        foreach (var library in team.Libraries)
        {
            library.Id = Guid.NewGuid();
            // The copied library and notebooks are not defaults, so they do not compete with the
            // defaults of any other team.
            library.IsDefault = false;
            foreach (var notebook in library.Notebooks)
            {
                var id = Guid.NewGuid();
                notebookIds[notebook.Id] = id;
                notebook.Id = id;
                notebook.IsDefault = false;
            }
        }

        foreach (var script in scripts)
        {
            script.Id = Guid.NewGuid();
            // Every script here came from ScriptsOf for this team, so its notebook is always in
            // the map.
            script.NotebookId = notebookIds[script.NotebookId];
            // Old-to-new version ids for this script only, used to move its current-version
            // pointer.
            var versionIds = new Dictionary<Guid, Guid>();
            foreach (var version in script.Versions)
            {
                var id = Guid.NewGuid();
                versionIds[version.Id] = id;
                version.Id = id;
            }

            // A current version is remapped through that script's own versions, so it must be one
            // of them for the lookup to succeed. A script with no current version keeps null.
            script.CurrentVersionId = script.CurrentVersionId is { } current ? versionIds[current] : null;
            foreach (var set in script.ParameterSets)
            {
                // Sets keep their names and only get new ids, so they cannot collide with the
                // original's rows.
                set.Id = Guid.NewGuid();
            }
        }
    }

    /// <summary>
    /// Makes the given teams hold exactly the document's libraries, notebooks and scripts. Rows are
    /// matched by id and updated in place, so the runs of a kept script survive; a script that is
    /// not in the document is deleted, and its runs with it. With replaceAllTeams every other team
    /// goes too, except Personal. The caller's transaction makes it all or nothing.
    /// </summary>
    private static async Task<AppStateImportResult> ReplaceTeamsAsync(
        TeldaNorDbContext db,
        IReadOnlyList<AppStateTeam> teams,
        IEnumerable<AppStateScript> documentScripts,
        bool replaceAllTeams,
        CancellationToken cancellationToken)
    {
        // Pairs each library with its team's id, taken from the nesting, so the entity's TeamId
        // can be set later. The same is done for notebooks and their library.
        var libraries = teams.SelectMany(team => team.Libraries.Select(library => (TeamId: team.Id, Library: library))).ToList();
        var notebooks = libraries.SelectMany(item => item.Library.Notebooks.Select(notebook => (LibraryId: item.Library.Id, Notebook: notebook))).ToList();
        var teamIds = teams.Select(team => team.Id).ToHashSet();
        var libraryIds = libraries.Select(item => item.Library.Id).ToHashSet();
        var notebookIds = notebooks.Select(item => item.Notebook.Id).ToHashSet();
        // Scripts whose notebook is not under the given teams are ignored. This is how callers can
        // pass a whole document's scripts.
        var scripts = documentScripts.Where(script => notebookIds.Contains(script.NotebookId)).ToList();
        var scriptIds = scripts.Select(script => script.Id).ToHashSet();

        // The local rows in scope, and those among them that the document no longer has.
        var scopeTeams = (await db.Teams.AsNoTracking().ToListAsync(cancellationToken))
            .Where(team => replaceAllTeams || teamIds.Contains(team.Id))
            .ToList();
        // With replaceAllTeams false, the scope is just the document's teams, so staleTeams stays
        // empty. Only stale libraries, notebooks and scripts inside those teams are removed.
        var scopeTeamIds = scopeTeams.Select(team => team.Id).ToHashSet();
        var scopeLibraries = (await db.Libraries.AsNoTracking().ToListAsync(cancellationToken))
            .Where(library => scopeTeamIds.Contains(library.TeamId))
            .ToList();
        var scopeLibraryIds = scopeLibraries.Select(library => library.Id).ToHashSet();
        var scopeNotebooks = (await db.Notebooks.AsNoTracking().ToListAsync(cancellationToken))
            .Where(notebook => scopeLibraryIds.Contains(notebook.LibraryId))
            .ToList();
        var scopeNotebookIds = scopeNotebooks.Select(notebook => notebook.Id).ToHashSet();
        // Soft-deleted scripts count too: a trashed script that the document lacks is deleted for
        // good.
        var staleScripts = (await db.Scripts.AsNoTracking().ToListAsync(cancellationToken))
            .Where(script => scopeNotebookIds.Contains(script.NotebookId) && !scriptIds.Contains(script.Id))
            .Select(script => script.Id)
            .ToList();
        var staleNotebooks = scopeNotebooks.Where(notebook => !notebookIds.Contains(notebook.Id)).Select(notebook => notebook.Id).ToList();
        var staleLibraries = scopeLibraries.Where(library => !libraryIds.Contains(library.Id)).Select(library => library.Id).ToList();
        // Personal is never stale, even during a full replace whose document lacks it.
        var staleTeams = scopeTeams.Where(team => !teamIds.Contains(team.Id) && !team.IsDefault).Select(team => team.Id).ToList();

        foreach (var id in staleScripts)
        {
            // The script's pointer to its current version is cleared first, as CatalogService
            // does, so the delete is not blocked by it. Versions, parameter sets and runs cascade.
            await db.Scripts.Where(script => script.Id == id)
                .ExecuteUpdateAsync(setters => setters.SetProperty(script => script.CurrentVersionId, (Guid?)null), cancellationToken);
            // Scripts are deleted one at a time, each after its own pointer update.
            await db.Scripts.Where(script => script.Id == id).ExecuteDeleteAsync(cancellationToken);
        }

        // Stale containers that are empty go now, so their names are free for the document's rows;
        // the rest go once the document's scripts and notebooks have moved out of them.
        await DeleteEmptyContainersAsync(db, staleNotebooks, staleLibraries, staleTeams, cancellationToken);

        // Loaded with tracking so the edits below are saved. They are read after the deletes, so
        // removed rows are not found.
        var localTeams = (await db.Teams.ToListAsync(cancellationToken)).ToDictionary(team => team.Id);
        var localLibraries = (await db.Libraries.ToListAsync(cancellationToken)).ToDictionary(library => library.Id);
        var localNotebooks = (await db.Notebooks.ToListAsync(cancellationToken)).ToDictionary(notebook => notebook.Id);
        var localScripts = (await db.Scripts.ToListAsync(cancellationToken)).ToDictionary(script => script.Id);

        // Team names are unique in the database: a name held by a team outside the import gets a
        // number, e.g. "Ops (2)".
        var takenNames = localTeams.Values.Where(team => !teamIds.Contains(team.Id)).Select(team => team.Name).ToHashSet();
        // The imported teams' own names are not in takenNames, so a team can keep its name. Each
        // chosen name is then added, so two imported teams both called "Ops" become "Ops" and "Ops
        // (2)".
        foreach (var team in teams)
        {
            // Matched by id: an existing row is updated in place and an unknown id adds a new row
            // with that id.
            var entity = localTeams.GetValueOrDefault(team.Id) ?? db.Teams.Add(new Team { Id = team.Id }).Entity;
            entity.Name = FreeName(team.Name, takenNames);
            takenNames.Add(entity.Name);
            entity.Description = team.Description;
            entity.IsDefault = team.IsDefault;
            entity.IsCloud = team.IsCloud;
            entity.CreatedAt = team.CreatedAt;
        }

        foreach (var (teamId, library) in libraries)
        {
            var entity = localLibraries.GetValueOrDefault(library.Id) ?? db.Libraries.Add(new Library { Id = library.Id }).Entity;
            // A library found under another team is moved to the document's team. Notebooks move
            // between libraries the same way.
            entity.TeamId = teamId;
            entity.Name = library.Name;
            entity.Description = library.Description;
            entity.IsDefault = library.IsDefault;
            entity.CreatedAt = library.CreatedAt;
        }

        foreach (var (libraryId, notebook) in notebooks)
        {
            var entity = localNotebooks.GetValueOrDefault(notebook.Id) ?? db.Notebooks.Add(new Notebook { Id = notebook.Id }).Entity;
            entity.LibraryId = libraryId;
            entity.Name = notebook.Name;
            entity.Description = notebook.Description;
            entity.IsDefault = notebook.IsDefault;
            entity.CreatedAt = notebook.CreatedAt;
        }

        // Scripts and versions point at each other, so the current version is set last, after
        // the versions exist (as ScriptRepository.AddScriptAsync does).
        var entities = new Dictionary<Guid, Script>();
        foreach (var script in scripts)
        {
            // A script that already exists keeps its row, and with it its runs.
            var entity = localScripts.GetValueOrDefault(script.Id) ?? db.Scripts.Add(new Script { Id = script.Id }).Entity;
            entity.NotebookId = script.NotebookId;
            entity.Name = script.Name;
            entity.Description = script.Description;
            entity.Type = script.Type;
            // The pointer is cleared for now so that versions the document lacks can be removed;
            // the next line of saves restores it.
            entity.CurrentVersionId = null;
            entity.Tags = script.Tags.ToList();
            entity.CreatedAt = script.CreatedAt;
            entity.LastUpdatedAt = script.LastUpdatedAt;
            entity.DeletedAt = script.DeletedAt;
            entities[script.Id] = entity;
        }

        // Teams, libraries, notebooks and scripts are saved first, so the versions and sets below
        // refer to rows that exist.
        await db.SaveChangesAsync(cancellationToken);

        // Versions and parameter sets the document lacks go in a save of their own, so a set can
        // come back under the same name with another id.
        var versionIds = scripts.SelectMany(script => script.Versions).Select(version => version.Id).ToHashSet();
        var setIds = scripts.SelectMany(script => script.ParameterSets).Select(set => set.Id).ToHashSet();
        var localVersions = (await db.ScriptVersions.ToListAsync(cancellationToken)).ToDictionary(version => version.Id);
        var localSets = (await db.ScriptParameterSets.ToListAsync(cancellationToken)).ToDictionary(set => set.Id);
        // Only rows of the imported scripts are removed. Versions and sets of every other script
        // are left alone.
        db.ScriptVersions.RemoveRange(localVersions.Values.Where(version => scriptIds.Contains(version.ScriptId) && !versionIds.Contains(version.Id)));
        db.ScriptParameterSets.RemoveRange(localSets.Values.Where(set => scriptIds.Contains(set.ScriptId) && !setIds.Contains(set.Id)));
        await db.SaveChangesAsync(cancellationToken);

        foreach (var script in scripts)
        {
            foreach (var version in script.Versions)
            {
                // Versions and sets are updated by id like the containers, and each is tied to the
                // script it sits under in the document.
                var entity = localVersions.GetValueOrDefault(version.Id) ?? db.ScriptVersions.Add(new ScriptVersion { Id = version.Id }).Entity;
                entity.ScriptId = script.Id;
                entity.VersionNumber = version.VersionNumber;
                entity.VersionName = version.VersionName;
                entity.Content = version.Content;
                entity.IsRunnable = version.IsRunnable;
                entity.ParametersJson = version.ParametersJson;
                entity.ChangeNote = version.ChangeNote;
                entity.RuntimeId = version.RuntimeId;
                entity.CreatedAt = version.CreatedAt;
            }

            foreach (var set in script.ParameterSets)
            {
                var entity = localSets.GetValueOrDefault(set.Id) ?? db.ScriptParameterSets.Add(new ScriptParameterSet { Id = set.Id }).Entity;
                entity.ScriptId = script.Id;
                entity.Name = set.Name;
                entity.ValuesJson = set.ValuesJson;
                entity.CreatedAt = set.CreatedAt;
                entity.LastUpdatedAt = set.LastUpdatedAt;
            }
        }

        // The versions exist from here on, so a script's pointer can name one of them.
        await db.SaveChangesAsync(cancellationToken);

        foreach (var script in scripts)
        {
            // Restores the document's current version, which may be null. This is the last write
            // to these script entities.
            entities[script.Id].CurrentVersionId = script.CurrentVersionId;
        }

        await db.SaveChangesAsync(cancellationToken);
        // Second pass over the same stale lists: containers that were still holding rows the first
        // time can go now that the rows have moved out.
        await DeleteEmptyContainersAsync(db, staleNotebooks, staleLibraries, staleTeams, cancellationToken);
        // The counts are those of the document's teams and scripts, not of the rows that actually
        // changed.
        return new AppStateImportResult { TeamCount = teams.Count, ScriptCount = scripts.Count };
    }

    /// <summary>
    /// Deletes the given notebooks, libraries and teams, leaves first, skipping any that still
    /// hold rows.
    /// </summary>
    private static async Task DeleteEmptyContainersAsync(
        TeldaNorDbContext db,
        IReadOnlyList<Guid> notebookIds,
        IReadOnlyList<Guid> libraryIds,
        IReadOnlyList<Guid> teamIds,
        CancellationToken cancellationToken)
    {
        // Notebooks go before libraries, and libraries before teams, so a library emptied by this
        // call's notebook deletes is removed in the same call.
        foreach (var id in notebookIds)
        {
            if (!await db.Scripts.AnyAsync(script => script.NotebookId == id, cancellationToken))
            {
                await db.Notebooks.Where(notebook => notebook.Id == id).ExecuteDeleteAsync(cancellationToken);
            }
        }

        foreach (var id in libraryIds)
        {
            if (!await db.Notebooks.AnyAsync(notebook => notebook.LibraryId == id, cancellationToken))
            {
                await db.Libraries.Where(library => library.Id == id).ExecuteDeleteAsync(cancellationToken);
            }
        }

        foreach (var id in teamIds)
        {
            // A team with any library left stays; it may be emptied on a later pass.
            if (!await db.Libraries.AnyAsync(library => library.TeamId == id, cancellationToken))
            {
                await db.Teams.Where(team => team.Id == id).ExecuteDeleteAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// Returns the name itself when it is free. Otherwise it tries " (2)", " (3)" and so on,
    /// counting up; for example, with "Ops" and "Ops (2)" taken, it returns "Ops (3)".
    /// </summary>
    private static string FreeName(string name, IReadOnlySet<string> taken)
    {
        var candidate = name;
        for (var number = 2; taken.Contains(candidate); number++)
        {
            candidate = $"{name} ({number})";
        }

        return candidate;
    }
}
