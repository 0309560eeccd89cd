/*
 * Shows the scripts of the current catalog scope, or the results of a text search, as a filtered
 * grid with per-script commands to open, edit, duplicate, move, run and delete them. LoadAsync
 * fills the Scripts collection, and ScriptsView shows only the items that pass FilterScript, which
 * combines the search query with the name, type, tags and updated filters. Every filter setter and
 * every load ends in RefreshView, which refilters the grid and recomputes the counts and messages
 * the view binds to. A load starts at construction and again on each ScriptsChangedMessage; move,
 * delete and restore also send that message and then reload directly.
 */
using System.Collections.ObjectModel;
using Avalonia.Collections;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.MessageBuses;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// A null Type means no type filtering. ToString returns Label, so a control that shows the record
/// by its string shows the label.
/// </summary>
public sealed record ScriptTypeFilter(string Label, ScriptType? Type)
{
    public override string ToString() => Label;
}

public class ScriptsViewModel : ViewModelBase
{
    private readonly IScriptService _scriptService;
    private readonly ICatalogService _catalogService;
    private readonly INavigationService _navigationService;
    private readonly CatalogSession _catalogSession;
    private readonly IRunPrompt _runPrompt;
    private readonly IToastService _toasts;
    /// <summary>
    /// A non-null query makes this a search results page, which changes the title, how scripts are
    /// loaded, the filter and the empty message.
    /// </summary>
    private readonly string? _searchQuery;
    private string? _nameFilter;
    private string? _tagsFilter;
    private string? _updatedFilter;
    /// <summary>
    /// Entry 0 is "All types", so the list starts with no type filter.
    /// </summary>
    private ScriptTypeFilter _selectedTypeFilter = TypeFilterItems[0];
    private bool _showHeader = true;

    /// <summary>
    /// The catch-all entry comes first, followed by one entry for each ScriptType value in
    /// declaration order.
    /// </summary>
    private static readonly ScriptTypeFilter[] TypeFilterItems =
    [
        new("All types", null),
        ..Enum.GetValues<ScriptType>().Select(type => new ScriptTypeFilter(type.ToString(), type)),
    ];

    public ScriptsViewModel(
        IScriptService scriptService,
        ICatalogService catalogService,
        INavigationService navigationService,
        CatalogSession catalogSession,
        IRunPrompt runPrompt,
        IToastService toasts)
        : this(scriptService, catalogService, navigationService, catalogSession, runPrompt, toasts, null)
    {
    }

    /// <summary>
    /// The public constructor passes null here for normal scope browsing.
    /// </summary>
    internal ScriptsViewModel(
        IScriptService scriptService,
        ICatalogService catalogService,
        INavigationService navigationService,
        CatalogSession catalogSession,
        IRunPrompt runPrompt,
        IToastService toasts,
        string? searchQuery)
    {
        _scriptService = scriptService;
        _catalogService = catalogService;
        _navigationService = navigationService;
        _catalogSession = catalogSession;
        _runPrompt = runPrompt;
        _toasts = toasts;
        _searchQuery = searchQuery;
        // Set once here and never updated, so it keeps the session title from construction time.
        ScopeTitle = searchQuery is null
            ? catalogSession.ScopeTitle
            : $"Results for \"{searchQuery}\"";

        // The view wraps Scripts live but applies a filter change only when Refresh runs, so every
        // filter setter calls RefreshView.
        ScriptsView = new DataGridCollectionView(Scripts)
        {
            Filter = FilterScript,
        };

        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        EditScriptCommand = ReactiveCommand.Create<ScriptOverview>(EditScript);
        DuplicateScriptCommand = ReactiveCommand.CreateFromTask<ScriptOverview>(DuplicateScriptAsync);
        MoveScriptCommand = ReactiveCommand.CreateFromTask<ScriptOverview>(MoveScriptAsync);
        RunScriptCommand = ReactiveCommand.CreateFromTask<ScriptOverview>(RunScriptAsync);
        RunScriptInDockerCommand = ReactiveCommand.CreateFromTask<ScriptOverview>(RunScriptInDockerAsync);
        DeleteScriptCommand = ReactiveCommand.CreateFromTask<ScriptOverview>(DeleteScriptAsync);

        // Any script created, moved, deleted or restored elsewhere reloads this list; the returned
        // task is not awaited, and a failed load is shown as a toast.
        MessageBus.Current.Listen<ScriptsChangedMessage>()
            .Subscribe(_ => ObserveAsync(LoadAsync(), ShowLoadFailure));

        // The first load runs without being awaited, so the constructor returns before any data
        // arrives.
        _ = ObserveAsync(LoadAsync(), ShowLoadFailure);
    }

    /// <summary>
    /// Used for loads that nothing awaits, so their errors still reach the user.
    /// </summary>
    private void ShowLoadFailure(Exception ex) => _toasts.Show($"Could not load scripts: {ex.Message}", ToastKind.Error);

    public IReadOnlyList<ScriptTypeFilter> TypeFilters => TypeFilterItems;

    /// <summary>
    /// The name, tags and updated setters all refilter after every assignment, even when the value
    /// is unchanged.
    /// </summary>
    public string? NameFilter
    {
        get => _nameFilter;
        set
        {
            this.RaiseAndSetIfChanged(ref _nameFilter, value);
            RefreshView();
        }
    }

    public string? TagsFilter
    {
        get => _tagsFilter;
        set
        {
            this.RaiseAndSetIfChanged(ref _tagsFilter, value);
            RefreshView();
        }
    }

    public string? UpdatedFilter
    {
        get => _updatedFilter;
        set
        {
            this.RaiseAndSetIfChanged(ref _updatedFilter, value);
            RefreshView();
        }
    }

    public ScriptTypeFilter SelectedTypeFilter
    {
        get => _selectedTypeFilter;
        set
        {
            // A null value, such as a cleared selection, keeps the previous filter, so
            // FilterScript can always read SelectedTypeFilter.Type.
            if (value is null)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _selectedTypeFilter, value);
            RefreshView();
        }
    }

    public string ScopeTitle { get; }

    public bool ShowHeader
    {
        get => _showHeader;
        set => this.RaiseAndSetIfChanged(ref _showHeader, value);
    }

    /// <summary>
    /// These have private setters with no notification of their own; RefreshView raises change
    /// notifications for them.
    /// </summary>
    public string ResultSummary { get; private set; } = "0 scripts";
    public bool HasResults { get; private set; }
    public bool HasNoResults { get; private set; }
    public string EmptyMessage { get; private set; } = "No scripts yet.";
    public ObservableCollection<ScriptOverview> Scripts { get; } = [];
    public DataGridCollectionView ScriptsView { get; }
    public ReactiveCommand<Unit, Unit> LoadCommand { get; }
    public ReactiveCommand<ScriptOverview, Unit> EditScriptCommand { get; }
    public ReactiveCommand<ScriptOverview, Unit> DuplicateScriptCommand { get; }
    public ReactiveCommand<ScriptOverview, Unit> MoveScriptCommand { get; }
    public ReactiveCommand<ScriptOverview, Unit> RunScriptCommand { get; }
    public ReactiveCommand<ScriptOverview, Unit> RunScriptInDockerCommand { get; }
    public ReactiveCommand<ScriptOverview, Unit> DeleteScriptCommand { get; }

    private bool FilterScript(object? obj)
    {
        // Items that are not ScriptOverview are hidden.
        if (obj is not ScriptOverview script)
        {
            return false;
        }

        return ScriptListQuery.MatchesSearch(script, _searchQuery) &&
               ScriptListQuery.Matches(script, NameFilter, SelectedTypeFilter.Type, TagsFilter, UpdatedFilter);
    }

    private async Task LoadAsync()
    {
        // When searching, the library and notebook ids are passed as null, leaving only the team
        // id.
        var scripts = await _scriptService.ListScriptsAsync(
            _catalogSession.TeamId,
            _searchQuery is null ? _catalogSession.LibraryId : null,
            _searchQuery is null ? _catalogSession.NotebookId : null);

        // Replaces the collection's contents. It must run on the UI thread because the grid is
        // bound to Scripts, and the code after the await may run on another thread.
        void Apply()
        {
            Scripts.Clear();
            foreach (var script in scripts)
            {
                Scripts.Add(script);
            }

            RefreshView();
        }

        // Runs inline when already on the UI thread; otherwise it is queued there and awaited, so
        // LoadAsync finishes only after the list is updated.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Apply();
        }
        else
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(Apply);
        }
    }

    private void RefreshView()
    {
        ScriptsView.Refresh();
        // Based on the filtered count: with 10 loaded and 0 passing the filters, HasResults is
        // false and the message reads "No scripts match your filters."
        HasResults = ScriptsView.Count > 0;
        HasNoResults = !HasResults;
        // Tells apart "nothing loaded" and "everything filtered out". An empty load gets a message
        // naming the search text or the scope.
        EmptyMessage = Scripts.Count == 0
            ? _searchQuery is not null
                ? $"No scripts match \"{_searchQuery}\"."
                : _catalogSession.Scope switch
                {
                    CatalogScope.Notebook => "No scripts in this notebook yet.",
                    CatalogScope.Library => "No scripts in this library yet.",
                    CatalogScope.Team => "No scripts in this team yet.",
                    _ => "No scripts yet.",
                }
            : "No scripts match your filters.";
        // For example, 10 loaded and 3 shown gives "3 of 10 scripts", and 10 of 10 gives "10
        // scripts".
        ResultSummary = ScriptsView.Count == Scripts.Count
            ? $"{Scripts.Count} scripts"
            : $"{ScriptsView.Count} of {Scripts.Count} scripts";
        this.RaisePropertyChanged(nameof(HasResults));
        this.RaisePropertyChanged(nameof(HasNoResults));
        this.RaisePropertyChanged(nameof(EmptyMessage));
        this.RaisePropertyChanged(nameof(ResultSummary));
    }

    internal void OpenScript(ScriptOverview script)
    {
        _navigationService.NavigateToScript(script.Id);
    }

    internal void EditScript(ScriptOverview script)
    {
        _navigationService.NavigateToEditScript(script.Id);
    }

    /// <summary>
    /// Copies a script into a draft in the same library and team, then opens the add page; nothing
    /// is saved here.
    /// </summary>
    private async Task DuplicateScriptAsync(ScriptOverview overview)
    {
        try
        {
            var script = await _scriptService.GetByIdAsync(overview.Id);
            if (script is null)
            {
                await MessageBox.ShowAsync("Could not duplicate script", "This script no longer exists.");
                return;
            }

            // Falls back to the highest version number: with versions 1, 3 and 2 and no current
            // version, version 3 is used.
            var version = script.CurrentVersion ??
                          script.Versions?.OrderByDescending(item => item.VersionNumber).FirstOrDefault();
            if (version is null)
            {
                await MessageBox.ShowAsync("Could not duplicate script", "This script has no version to copy.");
                return;
            }

            var draft = NewScriptDraft.From(
                script,
                version,
                libraryId: overview.LibraryId,
                teamId: overview.TeamId);
            _navigationService.NavigateToAddScript(draft);
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync("Could not duplicate script", ex.Message);
        }
    }

    private async Task MoveScriptAsync(ScriptOverview overview)
    {
        try
        {
            // The script's current notebook is passed to the picker along with the catalog trees.
            var trees = await _catalogService.ListTreeAsync();
            var target = await MessageBox.PickCatalogLocationAsync(trees, overview.NotebookId);
            // Does nothing if the picker is cancelled (null) or the same notebook is chosen.
            if (target is null || target == overview.NotebookId)
            {
                return;
            }

            await _scriptService.MoveAsync(overview.Id, target.Value);
            // This instance also listens for the message, so its subscription starts another load
            // besides the awaited one below.
            MessageBus.Current.SendMessage(new ScriptsChangedMessage());
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync("Could not move script", ex.Message);
        }
    }

    /// <summary>
    /// Both command handlers call the three-argument overload and differ only in the requested
    /// execution target.
    /// </summary>
    private Task RunScriptInDockerAsync(ScriptOverview overview) =>
        RunScriptAsync(overview, ExecutionTarget.Docker);

    private Task RunScriptAsync(ScriptOverview overview) =>
        RunScriptAsync(overview, ExecutionTarget.Local);

    private async Task RunScriptAsync(ScriptOverview overview, ExecutionTarget executionTarget)
    {
        try
        {
            var script = await _scriptService.GetByIdAsync(overview.Id);
            // Only the current version can run; unlike duplicate, there is no fallback to the
            // newest version.
            if (script?.CurrentVersion is null)
            {
                await MessageBox.ShowAsync("Run failed", "This script has no runnable version.");
                return;
            }

            // A null result means the prompt was cancelled.
            var environment = await _runPrompt.PromptAsync(
                script.Name,
                script.Type,
                null,
                script.CurrentVersion.Content,
                script.Id,
                null,
                executionTarget);
            if (environment is null)
            {
                return;
            }

            // The run uses the target from the returned environment, not the requested
            // executionTarget. The dialog passes the progress and cancellation token, and its
            // title and body are built from the result.
            await MessageBox.RunWithLiveOutputAsync(
                (progress, cancel) => _scriptService.RunAsync(
                    script,
                    script.CurrentVersion.VersionNumber,
                    environment.ExecutionTarget,
                    environment,
                    cancel,
                    progress),
                result => $"Run finished (exit {result.ExitCode})",
                result => result.FormatForDisplay());
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync("Run failed", ex.Message);
        }
    }

    private async Task DeleteScriptAsync(ScriptOverview overview)
    {
        // The confirmation sits outside the try, so an exception from this dialog is not turned
        // into a toast.
        var confirm = await MessageBox.ConfirmAsync(
            "Delete script",
            $"Delete '{overview.Name}'? You can undo this from the toast or restore it later from Deleted scripts.",
            "Delete");
        if (!confirm)
        {
            return;
        }

        try
        {
            await _scriptService.DeleteAsync(overview.Id);
            MessageBus.Current.SendMessage(new ScriptsChangedMessage());
            // The Undo action starts a restore without awaiting it; RestoreDeletedAsync reports
            // its own errors.
            _toasts.Show(
                $"Deleted script '{overview.Name}'.",
                ToastKind.Info,
                actionLabel: "Undo",
                action: () => _ = RestoreDeletedAsync(overview));
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _toasts.Show(ex.Message, ToastKind.Error);
        }
    }

    /// <summary>
    /// Reverses a delete from the Undo toast, notifies other views, confirms with a toast and
    /// reloads; any failure becomes an error toast.
    /// </summary>
    private async Task RestoreDeletedAsync(ScriptOverview overview)
    {
        try
        {
            await _scriptService.RestoreAsync(overview.Id);
            MessageBus.Current.SendMessage(new ScriptsChangedMessage());
            _toasts.Show($"Restored script '{overview.Name}'.", ToastKind.Info);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _toasts.Show(ex.Message, ToastKind.Error);
        }
    }
}
