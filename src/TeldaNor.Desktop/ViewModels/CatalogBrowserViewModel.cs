/*
 * Shows one level of a catalog of teams, libraries and notebooks, picked by the shared
 * CatalogSession's scope, or hands the Notebook and All scopes to a ScriptsViewModel taken from
 * the service provider. The constructor starts a load of the whole tree from the catalog service,
 * and ApplyTree then rebuilds breadcrumbs, folder rows, labels and counts on the UI thread. Each
 * row carries commands to open, rename, commit, cancel and delete. Opening a row changes the
 * session and then navigates to this view model again. Adding puts an editable draft row at the
 * top; committing creates or renames through the catalog service and then reloads the tree.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Threading;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Cloud;
using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.Cloud;
using TeldaNor.Desktop.Notifications;
using TeldaNor.Desktop.Navigation;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public class CatalogBrowserViewModel : ViewModelBase
{
    private readonly ICatalogService _catalogService;
    private readonly CatalogSession _session;
    private readonly INavigationService _navigation;
    private readonly IServiceProvider _services;
    private readonly IToastService _toasts;
    private readonly CloudSession _cloudSession;
    private readonly ITeldaNorCloudClient _cloud;
    /// <summary>
    /// Set only while the scope is Notebook or All; folder scopes and a failed load set it back to
    /// null.
    /// </summary>
    private ScriptsViewModel? _scripts;
    private bool _showFolders;
    private bool _showScripts;
    private bool _hasNoFolders;
    /// <summary>
    /// Text shown as the empty state; ApplyTree sets it per scope, and failures in loading or
    /// adding overwrite it.
    /// </summary>
    private string _emptyMessage = string.Empty;
    private string _addLabel = "New team";
    private string _levelTitle = "Teams";
    private string _resultSummary = string.Empty;

    public ObservableCollection<CatalogBreadcrumb> Breadcrumbs { get; } = [];
    public ObservableCollection<CatalogFolderItem> Folders { get; } = [];
    public ScriptsViewModel? Scripts { get => _scripts; private set => this.RaiseAndSetIfChanged(ref _scripts, value); }
    public bool ShowFolders { get => _showFolders; private set => this.RaiseAndSetIfChanged(ref _showFolders, value); }
    public bool ShowScripts { get => _showScripts; private set => this.RaiseAndSetIfChanged(ref _showScripts, value); }
    public bool HasNoFolders { get => _hasNoFolders; private set => this.RaiseAndSetIfChanged(ref _hasNoFolders, value); }
    public string EmptyMessage { get => _emptyMessage; private set => this.RaiseAndSetIfChanged(ref _emptyMessage, value); }
    public string AddLabel { get => _addLabel; private set => this.RaiseAndSetIfChanged(ref _addLabel, value); }
    public string LevelTitle { get => _levelTitle; private set => this.RaiseAndSetIfChanged(ref _levelTitle, value); }
    public string ResultSummary { get => _resultSummary; private set => this.RaiseAndSetIfChanged(ref _resultSummary, value); }
    public ICommand AddCommand { get; }

    public CatalogBrowserViewModel(ICatalogService catalogService, CatalogSession session, INavigationService navigation, IServiceProvider services, IToastService toasts, CloudSession cloudSession, ITeldaNorCloudClient cloud)
    {
        _catalogService = catalogService;
        _session = session;
        _navigation = navigation;
        _services = services;
        _toasts = toasts;
        _cloudSession = cloudSession;
        _cloud = cloud;
        // The command awaits BeginAddAsync, which in the TeamNotebooks scope reads the catalog
        // tree before it builds a draft.
        var add = ReactiveCommand.CreateFromTask(BeginAddAsync);
        // The team-wide notebooks view reads the tree again before it adds a draft; a failure
        // there is shown instead of escaping the command.
        add.ThrownExceptions.Subscribe(ex => _toasts.Show(ex.Message, ToastKind.Error));
        AddCommand = add;
        // The constructor cannot await, so the load runs on its own; LoadAsync catches a failed
        // tree read and reports it through EmptyMessage.
        _ = LoadAsync();
    }

    /// <summary>
    /// Reads the full tree and applies it on the UI thread. It runs at construction and again after
    /// each successful create, rename or delete.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var tree = await _catalogService.ListTreeAsync();
            // Folders and the other bound properties feed the Avalonia view, so they are changed
            // directly when already on the UI thread and marshalled there otherwise.
            if (Dispatcher.UIThread.CheckAccess()) ApplyTree(tree);
            else await Dispatcher.UIThread.InvokeAsync(() => ApplyTree(tree));
        }
        catch (Exception ex)
        {
            // On failure the scripts panel and the folder list are hidden and the error becomes
            // the empty-state text; Folders keeps whatever rows it held before.
            if (Dispatcher.UIThread.CheckAccess()) { Scripts = null; ShowScripts = false; ShowFolders = false; HasNoFolders = true; EmptyMessage = $"Failed to load catalog: {ex.Message}"; }
            else await Dispatcher.UIThread.InvokeAsync(() => { Scripts = null; ShowScripts = false; ShowFolders = false; HasNoFolders = true; EmptyMessage = $"Failed to load catalog: {ex.Message}"; });
        }
    }

    /// <summary>
    /// Sets breadcrumbs first, then either the scripts panel or one row per child of the current
    /// level. The scripts branch returns early, so it leaves ResultSummary and EmptyMessage as they
    /// were.
    /// </summary>
    private void ApplyTree(IReadOnlyList<TeamTree> tree)
    {
        BuildBreadcrumbs();
        if (_session.Scope is CatalogScope.Notebook or CatalogScope.All)
        {
            ShowFolders = false; HasNoFolders = false; ShowScripts = true;
            // A ScriptsViewModel is resolved each time ApplyTree runs in these scopes, and its
            // header is turned off before it is published.
            var scripts = _services.GetRequiredService<ScriptsViewModel>();
            scripts.ShowHeader = false; Scripts = scripts;
            AddLabel = "Add script"; LevelTitle = "Scripts"; return;
        }

        // Clearing Folders before refilling means a reload drops any draft row or open edit.
        Scripts = null; ShowScripts = false; ShowFolders = true; Folders.Clear();
        switch (_session.Scope)
        {
            case CatalogScope.Teams:
                AddLabel = "New team"; LevelTitle = "Teams"; EmptyMessage = "No teams yet.";
                // Each team row's summary is "Current workspace" for the session's team and a
                // library count otherwise, for example 1 gives "1 library" and 3 gives "3
                // libraries". The default team is built with canDelete false.
                foreach (var team in tree)
                {
                    int libraryCount = team.Libraries.Count;
                    bool current = team.Id == _session.TeamId;
                    Folders.Add(FolderItem(team.Id, team.Name, current ? "Current workspace" : libraryCount == 1 ? "1 library" : $"{libraryCount} libraries", !team.IsDefault, CatalogItemKind.Team, () => OpenTeam(team)));
                }
                break;
            case CatalogScope.Team:
                AddLabel = "New library"; LevelTitle = "Libraries"; EmptyMessage = "No libraries in this team yet.";
                // When the session's team is missing from the tree, CurrentTeam falls back to the
                // first team; only an empty tree gives null and an empty list.
                var teamNode = CurrentTeam(tree);
                if (teamNode is not null)
                    foreach (var library in teamNode.Libraries)
                    {
                        int notebookCount = library.Notebooks.Count;
                        Folders.Add(FolderItem(library.Id, library.Name, notebookCount == 1 ? "1 notebook" : $"{notebookCount} notebooks", true, CatalogItemKind.Library, () => OpenLibrary(teamNode, library), teamNode.Id));
                    }
                break;
            case CatalogScope.TeamNotebooks:
                AddLabel = "New notebook"; LevelTitle = "Notebooks"; EmptyMessage = "No notebooks in this team yet.";
                var notebooksTeam = CurrentTeam(tree);
                if (notebooksTeam is not null)
                    foreach (var library in notebooksTeam.Libraries)
                        foreach (var notebook in library.Notebooks)
                            Folders.Add(FolderItem(notebook.Id, notebook.Name, library.Name, true, CatalogItemKind.Notebook, () => OpenNotebook(notebooksTeam, library, notebook), notebooksTeam.Id, library.Id));
                break;
            case CatalogScope.Library:
                AddLabel = "New notebook"; LevelTitle = "Notebooks"; EmptyMessage = "No notebooks in this library yet.";
                var libraryTeam = CurrentTeam(tree);
                // Both the team and the session's library must be found; if the library id is not
                // among that team's libraries, the list stays empty and EmptyMessage shows.
                var libraryNode = libraryTeam?.Libraries.FirstOrDefault(item => item.Id == _session.LibraryId);
                if (libraryTeam is not null && libraryNode is not null)
                    foreach (var notebook in libraryNode.Notebooks)
                        Folders.Add(FolderItem(notebook.Id, notebook.Name, "Notebook", true, CatalogItemKind.Notebook, () => OpenNotebook(libraryTeam, libraryNode, notebook), libraryTeam.Id, libraryNode.Id));
                break;
        }
        HasNoFolders = Folders.Count == 0;
        // For example, one row under "Libraries" gives "1 library", four give "4 libraries", and
        // none gives "0 libraries".
        ResultSummary = Folders.Count == 1 ? $"1 {SingularLevelName()}" : $"{Folders.Count} {LevelTitle.ToLowerInvariant()}";
    }

    /// <summary>
    /// The top-level scopes get a single crumb marked current. Deeper scopes get a clickable
    /// "Libraries" crumb, then the library crumb and, when a notebook is selected, a notebook
    /// crumb.
    /// </summary>
    private void BuildBreadcrumbs()
    {
        Breadcrumbs.Clear();
        if (_session.Scope == CatalogScope.Teams)
        {
            Breadcrumbs.Add(new CatalogBreadcrumb { Label = "Switch team", Kind = "Workspace", IsCurrent = true });
            return;
        }
        if (_session.Scope == CatalogScope.All)
        {
            Breadcrumbs.Add(new CatalogBreadcrumb { Label = "Scripts", Kind = "Scripts", IsCurrent = true });
            return;
        }

        if (_session.Scope == CatalogScope.Team)
        {
            Breadcrumbs.Add(new CatalogBreadcrumb { Label = "Libraries", Kind = "Libraries", IsCurrent = true });
            return;
        }
        if (_session.Scope == CatalogScope.TeamNotebooks)
        {
            Breadcrumbs.Add(new CatalogBreadcrumb { Label = "Notebooks", Kind = "Notebooks", IsCurrent = true });
            return;
        }

        // Every scope not handled above reaches here, which includes Library and Notebook; the
        // library crumb is current only in the Library scope.
        bool libraryCurrent = _session.Scope == CatalogScope.Library;
        Breadcrumbs.Add(new CatalogBreadcrumb
        {
            Label = "Libraries", Kind = "Libraries", IsCurrent = false, ShowSeparator = true,
            NavigateCommand = ReactiveCommand.Create(ShowLibraries)
        });
        if (_session.LibraryName is null) return;
        // The open action is built only when the crumb is not current, and it runs only on click.
        // It rebuilds minimal TeamTree and LibraryTree values from the session, so the session
        // must hold a team id, team name and library id whenever it holds a library name.
        Breadcrumbs.Add(new CatalogBreadcrumb
        {
            Label = _session.LibraryName, Kind = "Library", IsCurrent = libraryCurrent, ShowSeparator = !libraryCurrent,
            NavigateCommand = libraryCurrent ? null : ReactiveCommand.Create(() => OpenLibrary(new TeamTree { Id = _session.TeamId!.Value, Name = _session.TeamName! }, new LibraryTree { Id = _session.LibraryId!.Value, TeamId = _session.TeamId!.Value, Name = _session.LibraryName! }))
        });
        if (_session.NotebookName is null) return;
        Breadcrumbs.Add(new CatalogBreadcrumb { Label = _session.NotebookName, Kind = "Notebook", IsCurrent = true });
    }

    /// <summary>
    /// Prefers the session's team and otherwise takes the first team in the tree.
    /// </summary>
    private TeamTree? CurrentTeam(IReadOnlyList<TeamTree> tree)
        => tree.FirstOrDefault(item => item.Id == _session.TeamId) ?? tree.FirstOrDefault();

    /// <summary>
    /// Drafts are never deletable, whatever canDelete says. SelectedLibrary is the only library
    /// when exactly one is passed, otherwise the one matching libraryId, or null. Each command
    /// closes over this row, so the actions always work on the row that raised them.
    /// </summary>
    private CatalogFolderItem FolderItem(Guid id, string name, string summary, bool canDelete, CatalogItemKind kind, Action open, Guid? teamId = null, Guid? libraryId = null, IReadOnlyList<LibraryTree>? libraries = null, bool isDraft = false)
    {
        var item = new CatalogFolderItem
        {
            Id = id, Name = name, DraftName = name, Summary = summary,
            CanDelete = canDelete && !isDraft, ItemKind = kind, TeamId = teamId, LibraryId = libraryId,
            IsDraft = isDraft, Libraries = libraries ?? [], SelectedLibrary = libraries?.Count == 1 ? libraries[0] : libraries?.FirstOrDefault(library => library.Id == libraryId)
        };
        item.OpenCommand = ReactiveCommand.Create(() => { if (item.ShowDefault) open(); });
        item.BeginRenameCommand = ReactiveCommand.Create(() => BeginRename(item));
        item.CommitCommand = ReactiveCommand.CreateFromTask(() => CommitAsync(item));
        item.CancelCommand = ReactiveCommand.Create(() => Cancel(item));
        item.RequestDeleteCommand = ReactiveCommand.CreateFromTask(() => DeleteAsync(item));
        return item;
    }

    /// <summary>
    /// Maps the plural level title to the singular used in ResultSummary; titles outside the folder
    /// levels fall back to "item".
    /// </summary>
    private string SingularLevelName() => LevelTitle switch
    {
        "Teams" => "team",
        "Libraries" => "library",
        "Notebooks" => "notebook",
        _ => "item"
    };

    private void ShowLibraries()
    {
        _session.ShowLibraries();
        _navigation.NavigateTo<CatalogBrowserViewModel>();
    }

    /// <summary>
    /// History is cleared before the session switches teams, and the browser is then shown with
    /// NavigateReplace rather than NavigateTo.
    /// </summary>
    private void OpenTeam(TeamTree team)
    {
        _navigation.ClearHistory();
        _session.ActivateTeam(team.Id, team.Name);
        _navigation.NavigateReplace<CatalogBrowserViewModel>();
    }

    private void OpenLibrary(TeamTree team, LibraryTree library)
    {
        _session.SelectLibrary(team.Id, library.Id, team.Name, library.Name);
        _navigation.NavigateTo<CatalogBrowserViewModel>();
    }

    private void OpenNotebook(TeamTree team, LibraryTree library, NotebookTree notebook)
    {
        _session.SelectNotebook(team.Id, library.Id, notebook.Id, team.Name, library.Name, notebook.Name);
        _navigation.NavigateTo<CatalogBrowserViewModel>();
    }

    /// <summary>
    /// In the scripts scopes it only navigates to AddScriptViewModel. Otherwise it discards other
    /// edits and drafts, works out the kind of the new item from the scope, and inserts one draft
    /// row in edit mode at index 0.
    /// </summary>
    private async Task BeginAddAsync()
    {
        if (_session.Scope is CatalogScope.Notebook or CatalogScope.All) { _navigation.NavigateTo<AddScriptViewModel>(); return; }
        CollapseAll();
        Guid? teamId = _session.TeamId;
        Guid? libraryId = _session.LibraryId;
        IReadOnlyList<LibraryTree> libraries = Array.Empty<LibraryTree>();
        CatalogItemKind kind;
        switch (_session.Scope)
        {
            case CatalogScope.Teams:
                kind = CatalogItemKind.Team;
                break;
            case CatalogScope.Team:
                kind = CatalogItemKind.Library;
                break;
            case CatalogScope.Library:
                kind = CatalogItemKind.Notebook;
                break;
            case CatalogScope.TeamNotebooks:
                kind = CatalogItemKind.Notebook;
                // A new notebook here needs a library to pick, so the tree is read again to get
                // the team's libraries; if the read throws, the command's ThrownExceptions handler
                // shows it as a toast.
                var notebookTree = await _catalogService.ListTreeAsync();
                var notebookTeam = CurrentTeam(notebookTree);
                // The message only shows as the empty state when no rows remain; with rows
                // present, HasNoFolders stays false and no draft is added.
                if (notebookTeam is null || notebookTeam.Libraries.Count == 0) { EmptyMessage = "Create a library in this team first."; HasNoFolders = Folders.Count == 0; return; }
                libraries = notebookTeam.Libraries;
                teamId = notebookTeam.Id;
                // With a single library the draft's library is preset, so the user need not choose
                // one.
                if (libraries.Count == 1) libraryId = libraries[0].Id;
                break;
            default:
                return;
        }
        // The draft has an empty id and name, an open action that does nothing, and a summary that
        // names the kind, such as "New library".
        var draft = FolderItem(Guid.Empty, string.Empty, kind == CatalogItemKind.Team ? "New team" : kind == CatalogItemKind.Library ? "New library" : "New notebook", false, kind, () => { }, teamId, libraryId, libraries, true);
        draft.IsEditing = true;
        Folders.Insert(0, draft);
        HasNoFolders = false;
    }

    /// <summary>
    /// Collapsing every other row first keeps at most one row in edit mode and discards any pending
    /// draft.
    /// </summary>
    private void BeginRename(CatalogFolderItem item) { CollapseAll(item); item.DraftName = item.Name; item.Error = null; item.IsEditing = true; }
    /// <summary>
    /// A draft has no saved state to go back to, so cancelling removes it; an existing row restores
    /// DraftName from Name and clears the error.
    /// </summary>
    private void Cancel(CatalogFolderItem item) { if (item.IsDraft) { Folders.Remove(item); HasNoFolders = Folders.Count == 0; return; } item.IsEditing = false; item.DraftName = item.Name; item.Error = null; }

    private void CollapseAll(CatalogFolderItem? keep = null)
    {
        // Iterates over a copy because drafts are removed from Folders inside the loop, and
        // changing a collection while enumerating it throws.
        foreach (var item in Folders.ToList())
            if (item != keep)
            {
                if (item.IsDraft) Folders.Remove(item);
                else { item.IsEditing = false; item.Error = null; item.DraftName = item.Name; }
            }
        HasNoFolders = Folders.Count == 0;
    }

    private async Task CommitAsync(CatalogFolderItem item)
    {
        // The name is trimmed before use, so "  Sales " is saved as "Sales" and a name of only
        // spaces gets the required-name error.
        string name = item.DraftName.Trim();
        if (string.IsNullOrWhiteSpace(name)) { item.Error = "Name is required."; return; }
        try
        {
            // Failures from creating, renaming or reloading are shown on the row as its Error, not
            // as a toast.
            if (item.IsDraft) await CreateDraftAsync(item, name);
            else
            {
                await RenameExistingAsync(item, name);
                item.Name = name;
                item.IsEditing = false;
                item.Error = null;
                // The rows' open actions hold the tree they were built from, so it is reloaded
                // for the new name to reach the session's breadcrumbs when the row is opened.
                await LoadAsync();
            }
        }
        catch (Exception ex) { item.Error = ex.Message; }
    }

    /// <summary>
    /// Creating a team switches the session to the new team and navigates away, so it returns
    /// without a reload. Libraries and notebooks are created and then the current view reloads.
    /// </summary>
    private async Task CreateDraftAsync(CatalogFolderItem item, string name)
    {
        switch (item.ItemKind)
        {
            case CatalogItemKind.Team:
                if (_cloudSession.IsSignedIn)
                {
                    // When signed in, the team is created in the cloud first, and its id is passed
                    // to the local creation with the flag set to true.
                    CloudTeamInfo cloudTeam = await _cloud.CreateTeamAsync(_cloudSession.BaseUrl!, _cloudSession.Token!, name);
                    TeamTree team = await _catalogService.CreateTeamAsync(name, cloudTeam.Id, true);
                    _navigation.ClearHistory();
                    _session.ActivateTeam(team.Id, team.Name);
                    _navigation.NavigateReplace<CatalogBrowserViewModel>();
                }
                else
                {
                    TeamTree team = await _catalogService.CreateTeamAsync(name, null, false);
                    _navigation.ClearHistory();
                    _session.ActivateTeam(team.Id, team.Name);
                    _navigation.NavigateReplace<CatalogBrowserViewModel>();
                }
                return;
            case CatalogItemKind.Library:
                // A missing team id throws, and CommitAsync shows the message on the draft row.
                Guid teamId = item.TeamId ?? throw new InvalidOperationException("Team was not found.");
                await _catalogService.CreateLibraryAsync(teamId, name);
                break;
            case CatalogItemKind.Notebook:
                // The library picked on the draft wins over the preset LibraryId; when neither is
                // set, the user sees "Choose a library.".
                Guid libraryId = item.SelectedLibrary?.Id ?? item.LibraryId ?? throw new InvalidOperationException("Choose a library.");
                await _catalogService.CreateNotebookAsync(libraryId, name);
                break;
        }
        await LoadAsync();
    }

    /// <summary>
    /// After the rename, the session's stored name is updated when it refers to the same entity, so
    /// breadcrumbs built from the session show the new name.
    /// </summary>
    private async Task RenameExistingAsync(CatalogFolderItem item, string name)
    {
        switch (item.ItemKind)
        {
            case CatalogItemKind.Team:
                await _catalogService.RenameTeamAsync(item.Id, name);
                if (_session.TeamId == item.Id) _session.SetTeam(item.Id, name);
                break;
            case CatalogItemKind.Library:
                await _catalogService.RenameLibraryAsync(item.Id, name);
                if (_session.LibraryId == item.Id) _session.UpdateLibraryName(name);
                break;
            case CatalogItemKind.Notebook:
                await _catalogService.RenameNotebookAsync(item.Id, name);
                if (_session.NotebookId == item.Id) _session.UpdateNotebookName(name);
                break;
        }
    }

    /// <summary>
    /// Deletes the row's entity, moves the session off it if it was the current one, shows a toast
    /// and reloads. Any failure, including one after the delete has succeeded, becomes an error
    /// toast.
    /// </summary>
    private async Task DeleteAsync(CatalogFolderItem item)
    {
        try
        {
            string message;
            switch (item.ItemKind)
            {
                case CatalogItemKind.Team:
                    await _catalogService.DeleteTeamAsync(item.Id);
                    if (_session.TeamId == item.Id)
                    {
                        var tree = await _catalogService.ListTreeAsync();
                        // The session moves to the default team, or else to the first remaining
                        // team; with an empty tree, tree[0] throws and the catch reports it.
                        TeamTree next = tree.FirstOrDefault(team => team.IsDefault) ?? tree[0];
                        _session.SetTeam(next.Id, next.Name);
                    }
                    message = $"Deleted team '{item.Name}' and everything inside it.";
                    break;
                case CatalogItemKind.Library:
                    await _catalogService.DeleteLibraryAsync(item.Id);
                    // Deleting the session's library sends the session back to the libraries
                    // level.
                    if (_session.LibraryId == item.Id)
                        _session.ShowLibraries();
                    message = $"Deleted library '{item.Name}' and its notebooks and scripts.";
                    break;
                case CatalogItemKind.Notebook:
                    await _catalogService.DeleteNotebookAsync(item.Id);
                    if (_session.NotebookId == item.Id)
                    {
                        // A deleted current notebook returns the session to its library when the
                        // library id, team id and library name are all known, and to the team-wide
                        // notebooks view otherwise.
                        if (_session.LibraryId is Guid libId && _session.TeamId is Guid teamId && _session.LibraryName is string libName)
                            _session.SelectLibrary(teamId, libId, _session.TeamName, libName);
                        else
                            _session.ShowTeamNotebooks();
                    }
                    message = $"Deleted notebook '{item.Name}' and its scripts.";
                    break;
                // An unknown kind returns without a toast or reload.
                default: return;
            }
            _toasts.Show(message, ToastKind.Info);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _toasts.Show(ex.Message, ToastKind.Error);
        }
    }

}
