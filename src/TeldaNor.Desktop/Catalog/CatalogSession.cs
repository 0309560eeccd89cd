using ReactiveUI;

namespace TeldaNor.Desktop.Catalog;

/// <summary>
/// Where the user is in the catalog: the active team, the library or notebook opened in it, and
/// which level the browse page lists. Shared app-wide, so every page and the sidebar see one
/// selection; it notifies so the main window can reload when the team changes.
/// </summary>
public sealed class CatalogSession : ReactiveObject
{
    private CatalogScope _scope = CatalogScope.Team;
    private Guid? _teamId;
    private string? _teamName;
    private Guid? _libraryId;
    private string? _libraryName;
    private Guid? _notebookId;
    private string? _notebookName;

    public CatalogScope Scope
    {
        get => _scope;
        private set => this.RaiseAndSetIfChanged(ref _scope, value);
    }

    public Guid? TeamId
    {
        get => _teamId;
        private set => this.RaiseAndSetIfChanged(ref _teamId, value);
    }

    public string? TeamName
    {
        get => _teamName;
        private set => this.RaiseAndSetIfChanged(ref _teamName, value);
    }

    public Guid? LibraryId
    {
        get => _libraryId;
        private set => this.RaiseAndSetIfChanged(ref _libraryId, value);
    }

    public string? LibraryName
    {
        get => _libraryName;
        private set => this.RaiseAndSetIfChanged(ref _libraryName, value);
    }

    public Guid? NotebookId
    {
        get => _notebookId;
        private set => this.RaiseAndSetIfChanged(ref _notebookId, value);
    }

    public string? NotebookName
    {
        get => _notebookName;
        private set => this.RaiseAndSetIfChanged(ref _notebookName, value);
    }

    /// <summary>
    /// Names the level a scripts list shows: the notebook or library when one is open, otherwise
    /// the team.
    /// </summary>
    public string ScopeTitle => Scope switch
    {
        CatalogScope.Notebook => NotebookName ?? "Notebook",
        CatalogScope.Library => LibraryName ?? "Library",
        CatalogScope.Teams => "Teams",
        _ => TeamName ?? "Scripts",
    };

    /// <summary>
    /// Changes only the team's id and name and keeps the level shown, so a rename or a fallback
    /// after a delete leaves the page where it is.
    /// </summary>
    public void SetTeam(Guid id, string name)
    {
        TeamId = id;
        TeamName = name;
        this.RaisePropertyChanged(nameof(ScopeTitle));
    }

    /// <summary>
    /// Switches to a team and opens its libraries.
    /// </summary>
    public void ActivateTeam(Guid id, string name)
        => Restore(new CatalogSnapshot(CatalogScope.Team, id, name, null, null, null, null));

    /// <summary>
    /// Lists the teams; the active team stays selected.
    /// </summary>
    public void ShowTeams() => ShowTeamLevel(CatalogScope.Teams);

    public void ShowLibraries() => ShowTeamLevel(CatalogScope.Team);

    public void ShowTeamNotebooks() => ShowTeamLevel(CatalogScope.TeamNotebooks);

    /// <summary>
    /// Lists every script of the active team.
    /// </summary>
    public void ShowTeamScripts() => ShowTeamLevel(CatalogScope.All);

    public void SelectLibrary(Guid teamId, Guid libraryId, string? teamName, string libraryName)
        => Restore(new CatalogSnapshot(CatalogScope.Library, teamId, teamName ?? TeamName, libraryId, libraryName, null, null));

    public void SelectNotebook(Guid teamId, Guid libraryId, Guid notebookId, string teamName, string libraryName, string notebookName)
        => Restore(new CatalogSnapshot(CatalogScope.Notebook, teamId, teamName, libraryId, libraryName, notebookId, notebookName));

    public void UpdateLibraryName(string name)
    {
        LibraryName = name;
        this.RaisePropertyChanged(nameof(ScopeTitle));
    }

    public void UpdateNotebookName(string name)
    {
        NotebookName = name;
        this.RaisePropertyChanged(nameof(ScopeTitle));
    }

    public CatalogSnapshot Capture()
        => new(Scope, TeamId, TeamName, LibraryId, LibraryName, NotebookId, NotebookName);

    public void Restore(CatalogSnapshot snapshot)
    {
        Scope = snapshot.Scope;
        TeamId = snapshot.TeamId;
        TeamName = snapshot.TeamName;
        LibraryId = snapshot.LibraryId;
        LibraryName = snapshot.LibraryName;
        NotebookId = snapshot.NotebookId;
        NotebookName = snapshot.NotebookName;
        this.RaisePropertyChanged(nameof(ScopeTitle));
    }

    /// <summary>
    /// The team-wide levels keep the active team and drop any library or notebook opened in it.
    /// </summary>
    private void ShowTeamLevel(CatalogScope scope)
        => Restore(new CatalogSnapshot(scope, TeamId, TeamName, null, null, null, null));
}
