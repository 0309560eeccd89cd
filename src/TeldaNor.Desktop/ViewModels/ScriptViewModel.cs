/*
 * Backs a page that shows one script: it loads the script through the script service, fills
 * display strings, lists the script's versions newest first and shows the content, change note and
 * name of the selected version. Selecting a version through SelectedVersionNumber or
 * SelectedVersionItem reloads the content and passes it to the embedded parameter-sets panel.
 * RefreshVersionItems and ShowVersion write the backing field directly to bypass the setter's
 * guard and reload. The commands run the script, edit it, delete it with an undo toast, or make
 * the selected version the default, which reloads the whole page. The parameter-sets and
 * run-history panels can be toggled, and the grid layout properties follow from which of them are
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.MessageBuses;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;

namespace TeldaNor.Desktop.ViewModels;

public class ScriptViewModel : ViewModelBase, IDisposable
{
    private readonly IScriptService _scriptService;
    private readonly ICatalogService _catalogService;
    private readonly IRunPrompt _runPrompt;
    private readonly INavigationService _navigation;
    private readonly IToastService _toasts;
    /// <summary>
    /// Zero means no version is selected; the public setter rejects zero and negative numbers, so
    /// only internal code can put it back to zero.
    /// </summary>
    private int _selectedVersionNumber;
    private TeldaNor.Core.Enums.ScriptType _selectedScriptType;
    private Script? _currentScript;
    /// <summary>
    /// Can become null after ApplyVersionDetails when the version has no note; HasChangeNote uses
    /// IsNullOrWhiteSpace, so null counts as absent.
    /// </summary>
    private string _changeNote = null!;
    private string _versionName = null!;
    private bool _showParameterSets;
    private bool _showRunHistory;

    public Guid ScriptId { get; }

    public ScriptRunHistoryViewModel History { get; }

    public ScriptParameterSetsViewModel ParameterSets { get; }

    /// <summary>
    /// Falls back to "Script" before the load finishes or when the name is blank; the CurrentScript
    /// setter raises this change because Title is computed.
    /// </summary>
    public string Title => !string.IsNullOrWhiteSpace(CurrentScript?.Name) ? CurrentScript.Name : "Script";

    private ScriptVersionItem[] _scriptVersionItems = Array.Empty<ScriptVersionItem>();
    public ScriptVersionItem[] ScriptVersionItems
    {
        get => _scriptVersionItems;
        private set => this.RaiseAndSetIfChanged(ref _scriptVersionItems, value);
    }

    public int SelectedVersionNumber
    {
        get => _selectedVersionNumber;
        set
        {
            // Ignores non-positive and repeated values, so a binding that writes back the same
            // number does not reload the content.
            if (value <= 0 || _selectedVersionNumber == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _selectedVersionNumber, value);
            // The field is stored first, so LoadContentFromSelectedVersion finds the new version;
            // the computed dependents are notified afterwards.
            LoadContentFromSelectedVersion();
            this.RaisePropertyChanged(nameof(SelectedVersionItem));
            this.RaisePropertyChanged(nameof(CanSetAsDefault));
        }
    }

    public ScriptVersionItem? SelectedVersionItem
    {
        // Null when no item has the number, for example while RefreshVersionItems holds the field
        // at zero.
        get => ScriptVersionItems.FirstOrDefault(item => item.VersionNumber == _selectedVersionNumber);
        set
        {
            // A null written by a binding leaves the selected number unchanged.
            if (value is null)
            {
                return;
            }

            SelectedVersionNumber = value.VersionNumber;
        }
    }

    /// <summary>
    /// Example: with current version 3, selecting 2 gives true and selecting 3 gives false. Because
    /// it is computed, every change to the selection must raise it explicitly so the SetAsDefault
    /// command updates.
    /// </summary>
    public bool CanSetAsDefault =>
        FindVersion(_selectedVersionNumber) is not null
        && CurrentScript?.CurrentVersion?.VersionNumber != _selectedVersionNumber;

    private string _content = string.Empty;
    public string Content
    {
        get => _content;
        // A null assignment is stored as an empty string.
        private set => this.RaiseAndSetIfChanged(ref _content, value ?? string.Empty);
    }

    public Script? CurrentScript
    {
        get => _currentScript;
        private set
        {
            this.RaiseAndSetIfChanged(ref _currentScript, value);
            this.RaisePropertyChanged(nameof(Title));
        }
    }

    private string _locationDisplay = string.Empty;
    public string LocationDisplay
    {
        get => _locationDisplay;
        private set => this.RaiseAndSetIfChanged(ref _locationDisplay, value);
    }

    private string _descriptionDisplay = string.Empty;
    public string DescriptionDisplay
    {
        get => _descriptionDisplay;
        private set => this.RaiseAndSetIfChanged(ref _descriptionDisplay, value);
    }

    private string _tagsDisplay = string.Empty;
    public string TagsDisplay
    {
        get => _tagsDisplay;
        private set => this.RaiseAndSetIfChanged(ref _tagsDisplay, value);
    }

    private string _createdDisplay = string.Empty;
    public string CreatedDisplay
    {
        get => _createdDisplay;
        private set => this.RaiseAndSetIfChanged(ref _createdDisplay, value);
    }

    private string _updatedDisplay = string.Empty;
    public string UpdatedDisplay
    {
        get => _updatedDisplay;
        private set => this.RaiseAndSetIfChanged(ref _updatedDisplay, value);
    }

    public string ChangeNote
    {
        get => _changeNote;
        private set => this.RaiseAndSetIfChanged(ref _changeNote, value);
    }

    public string VersionName
    {
        get => _versionName;
        private set => this.RaiseAndSetIfChanged(ref _versionName, value);
    }

    public bool HasChangeNote => !string.IsNullOrWhiteSpace(ChangeNote);

    public bool HasVersionName => !string.IsNullOrWhiteSpace(VersionName);

    public TeldaNor.Core.Enums.ScriptType SelectedScriptType
    {
        get => _selectedScriptType;
        private set => this.RaiseAndSetIfChanged(ref _selectedScriptType, value);
    }

    public bool ShowParameterSets
    {
        get => _showParameterSets;
        set
        {
            this.RaiseAndSetIfChanged(ref _showParameterSets, value);
            RaiseBottomChanged();
        }
    }

    public bool ShowRunHistory
    {
        get => _showRunHistory;
        set
        {
            this.RaiseAndSetIfChanged(ref _showRunHistory, value);
            RaiseBottomChanged();
        }
    }

    public bool BottomExpanded => ShowParameterSets || ShowRunHistory;

    public bool ShowBothBottomPanels => ShowParameterSets && ShowRunHistory;

    /// <summary>
    /// With both panels shown, parameter sets span one column and run history sits in column 2 with
    /// span 1; with one panel shown, it starts at column 0 and spans 3.
    /// </summary>
    public int ParameterSetsColumnSpan => ShowBothBottomPanels ? 1 : 3;

    public int RunHistoryColumn => ShowBothBottomPanels ? 2 : 0;

    public int RunHistoryColumnSpan => ShowBothBottomPanels ? 1 : 3;

    private double _bottomHeight = 380;
    public double BottomHeight
    {
        get => _bottomHeight;
        // Clamped to at least 280, so an assignment of 200 stores 280.
        set => this.RaiseAndSetIfChanged(ref _bottomHeight, Math.Max(280, value));
    }

    public ReactiveCommand<Unit, Unit> LoadCommand { get; }
    public ReactiveCommand<Unit, Unit> RunCommand { get; }
    public ReactiveCommand<Unit, Unit> EditCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
    public ReactiveCommand<Unit, Unit> SetAsDefaultCommand { get; }

    public ScriptViewModel(
        Guid scriptId,
        IScriptService scriptService,
        ICatalogService catalogService,
        IRunPrompt runPrompt,
        ScriptRunHistoryViewModelFactory historyFactory,
        ScriptParameterSetsViewModelFactory parameterSetsFactory,
        INavigationService navigation,
        IToastService toasts,
        bool showParameterSets = false,
        bool showRunHistory = false)
    {
        ScriptId = scriptId;
        _scriptService = scriptService;
        _catalogService = catalogService;
        _runPrompt = runPrompt;
        _navigation = navigation;
        _toasts = toasts;
        // Both panels are created in their embedded form; their callbacks either hide the panel on
        // this page or open the full view.
        History = historyFactory.Create(scriptId, isFullView: false);
        History.CollapseRequested = () => ShowRunHistory = false;
        History.OpenFullViewRequested = OpenRunHistoryFullView;
        ParameterSets = parameterSetsFactory.Create(scriptId, isFullView: false);
        ParameterSets.CollapseRequested = () => ShowParameterSets = false;
        ParameterSets.OpenFullViewRequested = OpenParameterSetsFullView;
        // The fields are set directly, so no change notifications are raised during construction.
        _showParameterSets = showParameterSets;
        _showRunHistory = showRunHistory;

        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        RunCommand = ReactiveCommand.CreateFromTask(RunAsync);
        EditCommand = ReactiveCommand.Create(Edit);
        DeleteCommand = ReactiveCommand.CreateFromTask(DeleteAsync);
        // The command is enabled only when CanSetAsDefault is true, and it updates only when a
        // change notification for CanSetAsDefault is raised.
        SetAsDefaultCommand = ReactiveCommand.CreateFromTask(
            SetAsDefaultAsync,
            this.WhenAnyValue(vm => vm.CanSetAsDefault));

        // Fire-and-forget load; the page shows empty values until the load completes, and a failed
        // load as a toast.
        _ = ObserveAsync(LoadAsync(), ex => _toasts.Show(ex.Message, ToastKind.Error));
    }

    /// <summary>The embedded run history goes with the page.</summary>
    public void Dispose() => History.Dispose();

    private void OpenParameterSetsFullView()
    {
        // Passes the current panel visibility to the navigation service before the page is left.
        _navigation.RememberScriptBottomPanels(ShowParameterSets, ShowRunHistory);
        _navigation.NavigateToParameterSets(ScriptId);
    }

    private void OpenRunHistoryFullView()
    {
        _navigation.RememberScriptBottomPanels(ShowParameterSets, ShowRunHistory);
        _navigation.NavigateToRunHistory(ScriptId);
    }

    /// <summary>
    /// Each layout property depends on both flags, so every flag setter raises all of them.
    /// </summary>
    private void RaiseBottomChanged()
    {
        this.RaisePropertyChanged(nameof(BottomExpanded));
        this.RaisePropertyChanged(nameof(ShowBothBottomPanels));
        this.RaisePropertyChanged(nameof(ParameterSetsColumnSpan));
        this.RaisePropertyChanged(nameof(RunHistoryColumn));
        this.RaisePropertyChanged(nameof(RunHistoryColumnSpan));
    }

    private async Task LoadAsync()
    {
        // When no script is found, the method returns early, the display fields keep their earlier
        // values and the panels are not reloaded.
        CurrentScript = await _scriptService.GetByIdAsync(ScriptId);
        if (CurrentScript is null)
        {
            return;
        }

        SelectedScriptType = CurrentScript.Type;
        DescriptionDisplay = string.IsNullOrWhiteSpace(CurrentScript.Description) ? "No description" : CurrentScript.Description!;
        TagsDisplay = CurrentScript.Tags.Count == 0 ? "None" : string.Join(", ", CurrentScript.Tags);
        CreatedDisplay = CurrentScript.CreatedAt.ToLocalTime().ToString("g");
        UpdatedDisplay = CurrentScript.LastUpdatedAt.ToLocalTime().ToString("g");

        // Keeps the user's selection across reloads. Example: with versions 1 to 3, current
        // version 2 and kept number 5, the page shows 2. With no current version, it shows the
        // newest version; with no versions at all, it shows 0.
        int keepVersion = _selectedVersionNumber;
        RefreshVersionItems();
        int showVersion = ScriptVersionItems.Any(item => item.VersionNumber == keepVersion)
            ? keepVersion
            : CurrentScript.CurrentVersion?.VersionNumber ?? ScriptVersionItems.FirstOrDefault()?.VersionNumber ?? 0;
        ShowVersion(showVersion);

        // RefreshFrom runs again after ParameterSets.ReloadAsync, so the reloaded sets are checked
        // against the shown content and type.
        await RefreshLocationAsync();
        await ParameterSets.ReloadAsync();
        await History.ReloadAsync();
        ParameterSets.RefreshFrom(Content, SelectedScriptType);
    }

    private async Task RefreshLocationAsync()
    {
        IReadOnlyList<NotebookPickerItem> notebooks = await _catalogService.ListNotebookPickersAsync();
        // A script whose NotebookId matches no picker entry shows "Unknown location".
        NotebookPickerItem? notebook = notebooks.FirstOrDefault(item => item.Id == CurrentScript?.NotebookId);
        LocationDisplay = notebook?.Label ?? "Unknown location";
    }

    private async Task RunAsync()
    {
        // A run needs a loaded script and a selected version that FindVersion can resolve.
        if (CurrentScript is null || FindVersion(SelectedVersionNumber) is null)
        {
            return;
        }

        try
        {
            RunEnvironmentRequest? environment =
                await _runPrompt.PromptAsync(CurrentScript.Name, SelectedScriptType, null, Content, CurrentScript.Id);
            // A null result ends the method without running anything.
            if (environment is null)
            {
                return;
            }

            // The run executes inside a message box with live output; the two lambdas build the
            // finish line with the exit code and the text shown for the result.
            ScriptRunResult run = await MessageBox.RunWithLiveOutputAsync(
                (progress, cancel) => _scriptService.RunAsync(
                    CurrentScript,
                    SelectedVersionNumber,
                    environment.ExecutionTarget,
                    environment,
                    cancel,
                    progress,
                    ScriptRunOrigin.Manual),
                run => $"Run finished (exit {run.ExitCode})",
                run => run.FormatForDisplay());
            // Reloads the history with the new run's id.
            await History.ReloadAsync(run.ScriptRunId);
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync("Run failed", ex.Message);
        }
    }

    private void Edit() => _navigation.NavigateToEditScript(ScriptId);

    private async Task DeleteAsync()
    {
        if (CurrentScript is null)
        {
            return;
        }

        // The name is captured before deletion so the toasts and the undo callback can still use
        // it after the page is left.
        string name = CurrentScript.Name;
        bool confirm = await MessageBox.ConfirmAsync(
            "Delete script",
            $"Delete '{name}'? You can undo this from the toast or restore it later from Deleted scripts.",
            "Delete");
        if (!confirm)
        {
            return;
        }

        try
        {
            // The id is captured for the undo callback, which can run after this page has been
            // navigated away from.
            Guid scriptId = CurrentScript.Id;
            await _scriptService.DeleteAsync(scriptId);
            // The same message is sent on delete and on restore so that other lists reload.
            MessageBus.Current.SendMessage(new ScriptsChangedMessage());
            // The undo task is discarded; RestoreDeletedAsync reports its own failures as a toast.
            _toasts.Show($"Deleted script '{name}'.", ToastKind.Info, "Undo", () => _ = RestoreDeletedAsync(scriptId, name));
            // Returns to the previous page, or to the scripts list when there is no history.
            if (_navigation.CanGoBack)
            {
                _navigation.GoBack();
            }
            else
            {
                _navigation.NavigateTo<ScriptsViewModel>();
            }
        }
        catch (Exception ex)
        {
            _toasts.Show(ex.Message, ToastKind.Error);
        }
    }

    private async Task RestoreDeletedAsync(Guid scriptId, string name)
    {
        try
        {
            await _scriptService.RestoreAsync(scriptId);
            MessageBus.Current.SendMessage(new ScriptsChangedMessage());
            _toasts.Show($"Restored script '{name}'.", ToastKind.Info);
        }
        catch (Exception ex)
        {
            _toasts.Show(ex.Message, ToastKind.Error);
        }
    }

    private async Task SetAsDefaultAsync()
    {
        // Rechecks the command's enable condition, because the state can change between enabling
        // and invoking.
        if (CurrentScript is null || !CanSetAsDefault)
        {
            return;
        }

        try
        {
            await _scriptService.SetCurrentVersionAsync(CurrentScript.Id, SelectedVersionNumber);
            // A full reload updates the default flag on the version items and CanSetAsDefault; the
            // kept selection stays on the version that was just made default.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync("Could not set default version", ex.Message);
        }
    }

    private void ShowVersion(int versionNumber)
    {
        // Writing the field skips the setter's guard and reload, so this method can also apply
        // zero, which clears the details when FindVersion finds no version.
        _selectedVersionNumber = versionNumber;
        this.RaisePropertyChanged(nameof(SelectedVersionNumber));
        this.RaisePropertyChanged(nameof(SelectedVersionItem));
        this.RaisePropertyChanged(nameof(CanSetAsDefault));
        ApplyVersionDetails(FindVersion(versionNumber));
    }

    private void RefreshVersionItems()
    {
        // Captured before the field is zeroed below, then restored if the new list still contains
        // it.
        int keepVersion = _selectedVersionNumber;
        int defaultNumber = CurrentScript?.CurrentVersion?.VersionNumber ?? 0;
        // The list is newest first, and the item whose number equals the current version is
        // flagged as the default; a script with no versions gives an empty array.
        ScriptVersionItem[] items = CurrentScript?.Versions
                .OrderByDescending(version => version.VersionNumber)
                .Select(version => new ScriptVersionItem(version.VersionNumber, version.VersionNumber == defaultNumber))
                .ToArray()
            ?? Array.Empty<ScriptVersionItem>();

        // The selection is cleared and announced before the items are replaced, so a bound list
        // control sees no selection while its items change. The selection is then restored,
        // falling back to the default version and then to the newest one.
        _selectedVersionNumber = 0;
        ScriptVersionItems = items;
        this.RaisePropertyChanged(nameof(SelectedVersionItem));
        _selectedVersionNumber = items.Any(item => item.VersionNumber == keepVersion)
            ? keepVersion
            : defaultNumber != 0 ? defaultNumber : items.FirstOrDefault()?.VersionNumber ?? 0;
        this.RaisePropertyChanged(nameof(SelectedVersionNumber));
        this.RaisePropertyChanged(nameof(SelectedVersionItem));
        this.RaisePropertyChanged(nameof(CanSetAsDefault));
    }

    private void LoadContentFromSelectedVersion() => ApplyVersionDetails(FindVersion(_selectedVersionNumber));

    private void ApplyVersionDetails(ScriptVersion? version)
    {
        Content = version?.Content ?? string.Empty;
        // May assign null when the version is missing or has no note; the HasChangeNote and
        // HasVersionName notifications below account for that.
        ChangeNote = version?.ChangeNote!;
        VersionName = version?.VersionName!;
        this.RaisePropertyChanged(nameof(HasChangeNote));
        this.RaisePropertyChanged(nameof(HasVersionName));
        // Every version change rescans the parameter sets against the new content.
        ParameterSets.RefreshFrom(Content, SelectedScriptType);
    }

    /// <summary>
    /// Searches Versions first, then falls back to CurrentVersion when its number matches, so the
    /// default version resolves even if it is absent from the list.
    /// </summary>
    private ScriptVersion? FindVersion(int versionNumber) =>
        CurrentScript?.Versions?.FirstOrDefault(version => version.VersionNumber == versionNumber)
        ?? (CurrentScript?.CurrentVersion?.VersionNumber == versionNumber ? CurrentScript.CurrentVersion : null);
}
