/*
 * Backs the script editor screen: it loads one script by id, lists its versions newest first, and
 * binds the editor text to one selected version, with commands to save, run, move, duplicate, set
 * the default version and delete a version. Editor text is copied into the selected in-memory
 * ScriptVersion on every change and before another version is selected, so each version keeps its
 * unsaved text until a reload replaces the script. The _syncingVersion flag marks text that is
 * being loaded from a version, so that text is not copied back. The initial load, Save,
 * set-default and delete all end in LoadAsync, which rebuilds the version list and picks the
 * version to show.
 */
using Avalonia.Controls;
using TeldaNor.Core.Scripts;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.MessageBuses;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Preferences;
using ReactiveUI;
using System.Reactive;

namespace TeldaNor.Desktop.ViewModels;

public class EditScriptViewModel : ViewModelBase
{
    private readonly IScriptService _scriptService;
    private readonly ICatalogService _catalogService;
    private readonly IRunPrompt _runPrompt;
    private readonly INavigationService _navigation;
    private readonly UiPreferences _preferences;
    /// <summary>
    /// Zero means no version is selected; ShowVersion, RefreshVersionItems and SaveAsync write this
    /// field directly to bypass the public setter's copy-back of editor text.
    /// </summary>
    private int _selectedVersionNumber;
    /// <summary>
    /// True while text is being loaded from a version into Content, so the Content setter does not
    /// write it straight back.
    /// </summary>
    private bool _syncingVersion;

    public EditScriptViewModel(
        Guid scriptId,
        IScriptService scriptService,
        ICatalogService catalogService,
        IRunPrompt runPrompt,
        INavigationService navigation,
        UiPreferences preferences)
    {
        ScriptId = scriptId;
        _scriptService = scriptService;
        _catalogService = catalogService;
        _runPrompt = runPrompt;
        _navigation = navigation;
        _preferences = preferences;

        // SetAsDefault and DeleteVersion are enabled through WhenAnyValue on computed properties,
        // which only update because the code raises their change notifications by hand after each
        // selection or list change.
        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        RunCommand = ReactiveCommand.CreateFromTask(RunAsync);
        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync);
        MoveCommand = ReactiveCommand.CreateFromTask(MoveAsync);
        DuplicateCommand = ReactiveCommand.CreateFromTask(DuplicateAsync);
        SetAsDefaultCommand = ReactiveCommand.CreateFromTask(
            SetAsDefaultAsync,
            this.WhenAnyValue(vm => vm.CanSetAsDefault));
        DeleteVersionCommand = ReactiveCommand.CreateFromTask(
            DeleteVersionAsync,
            this.WhenAnyValue(vm => vm.CanDeleteVersion));

        // The load is started without awaiting, so properties stay empty or zero until the script
        // arrives; a failed load is shown in a message box.
        _ = ObserveAsync(LoadAsync(), ex => _ = MessageBox.ShowAsync("Could not load script", ex.Message));
    }

    public Guid ScriptId { get; }

    public ScriptType[] ScriptTypes { get; } = Enum.GetValues<ScriptType>();
    private ScriptVersionItem[] _scriptVersionItems = System.Array.Empty<ScriptVersionItem>();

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
            // Zero, negative numbers and reselecting the same version are ignored, so a blank
            // selection never clears the editor.
            if (value <= 0 || _selectedVersionNumber == value)
            {
                return;
            }

            // The editor text goes into the version being left, before the number changes, so
            // switching back later shows the unsaved text.
            if (!_syncingVersion)
            {
                PersistEditorToSelectedVersion();
            }

            this.RaiseAndSetIfChanged(ref _selectedVersionNumber, value);
            // Fills the editor from the new version's in-memory text without copying it back.
            LoadContentFromSelectedVersion();
            this.RaisePropertyChanged(nameof(SelectedVersionItem));
            this.RaisePropertyChanged(nameof(CanSetAsDefault));
            this.RaisePropertyChanged(nameof(CanDeleteVersion));
        }
    }

    public ScriptVersionItem? SelectedVersionItem
    {
        get => ScriptVersionItems.FirstOrDefault(item => item.VersionNumber == _selectedVersionNumber);
        set
        {
            // A null selection is ignored, so clearing the list selection never changes the
            // selected version.
            if (value is null)
            {
                return;
            }

            SelectedVersionNumber = value.VersionNumber;
        }
    }

    /// <summary>
    /// For example, with versions 3, 2 and 1 and 3 as the default, selecting 2 enables the command
    /// and selecting 3 disables it.
    /// </summary>
    public bool CanSetAsDefault
        => FindVersion(_selectedVersionNumber) is not null
           && CurrentScript?.CurrentVersion?.VersionNumber != _selectedVersionNumber;

    /// <summary>
    /// At least two versions are required, so the last remaining version can never be deleted here.
    /// </summary>
    public bool CanDeleteVersion
        => ScriptVersionItems.Length > 1 && FindVersion(_selectedVersionNumber) is not null;

    private string _content = string.Empty;
    public string Content
    {
        get => _content;
        set
        {
            // Null becomes empty, and an unchanged value returns early without touching the
            // selected version.
            var next = value ?? string.Empty;
            if (_content == next)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _content, next);
            // Outside a sync, every change is mirrored into the selected version object, so that
            // object holds the editor text.
            if (!_syncingVersion)
            {
                PersistEditorToSelectedVersion();
            }
        }
    }

    private Script? _currentScript;
    public Script? CurrentScript
    {
        get => _currentScript;
        private set => this.RaiseAndSetIfChanged(ref _currentScript, value);
    }

    private string _locationDisplay = string.Empty;
    public string LocationDisplay
    {
        get => _locationDisplay;
        private set => this.RaiseAndSetIfChanged(ref _locationDisplay, value);
    }

    private ScriptType _selectedScriptType;
    public ScriptType SelectedScriptType
    {
        get => _selectedScriptType;
        set
        {
            if (_selectedScriptType == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _selectedScriptType, value);
            this.RaisePropertyChanged(nameof(ParameterHint));
            // A type change also refreshes the parameter hint and may rewrite the name's
            // extension.
            ApplyAutoExtensionToName();
        }
    }

    public string ParameterHint => ScriptParameters.Hint(SelectedScriptType);

    public string TagsText
    {
        // Tags are shown joined with a comma and a space.
        get => CurrentScript is null ? "" : string.Join(", ", CurrentScript.Tags);
        set
        {
            if (CurrentScript is null)
            {
                return;
            }

            // For example, " a, ,b " becomes ["a", "b"] and reads back as "a, b"; tags change only
            // in memory until Save sends them.
            CurrentScript.Tags = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            this.RaisePropertyChanged(nameof(TagsText));
        }
    }

    public ReactiveCommand<Unit, Unit> LoadCommand { get; }
    public ReactiveCommand<Unit, Unit> RunCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> MoveCommand { get; }
    public ReactiveCommand<Unit, Unit> DuplicateCommand { get; }
    public ReactiveCommand<Unit, Unit> SetAsDefaultCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteVersionCommand { get; }

    private async Task LoadAsync()
    {
        // If the service returns null, nothing else is updated, and the previous values stay on
        // screen.
        CurrentScript = await _scriptService.GetByIdAsync(ScriptId);

        if (CurrentScript is not null)
        {
            // Setting the type may also append the extension to the name when that preference is
            // on.
            SelectedScriptType = CurrentScript.Type;
            this.RaisePropertyChanged(nameof(TagsText));
            // Remembered before the list is rebuilt so a reload keeps the user on the same version
            // if it still exists; Save clears it first, so its reload shows the version just saved.
            var keepVersion = _selectedVersionNumber;
            RefreshVersionItems();
            // Falls back from the kept version to the default, then to the first item, which is
            // the newest because of the descending order, then to 0. For example, if version 5 was
            // deleted and 2 is the default, the reload shows 2.
            var preferred = ScriptVersionItems.Any(item => item.VersionNumber == keepVersion)
                ? keepVersion
                : CurrentScript.CurrentVersion?.VersionNumber
                  ?? ScriptVersionItems.FirstOrDefault()?.VersionNumber
                  ?? 0;
            // Replaces the editor text with that version's stored content, so any unsaved edits in
            // the old script object are dropped.
            ShowVersion(preferred);
            await RefreshLocationAsync();
        }
    }

    private void ApplyAutoExtensionToName()
    {
        if (!_preferences.AutoAppendScriptExtension || CurrentScript is null)
        {
            return;
        }

        // The change is raised by hand because the CurrentScript object itself is the same, so
        // RaiseAndSetIfChanged would not notify the name bindings.
        CurrentScript.Name = ScriptTempFile.EnsureExtension(CurrentScript.Name, SelectedScriptType);
        this.RaisePropertyChanged(nameof(CurrentScript));
    }

    private async Task RefreshLocationAsync()
    {
        var pickers = await _catalogService.ListNotebookPickersAsync();
        var notebook = pickers.FirstOrDefault(item => item.Id == CurrentScript?.NotebookId);
        // Shows "Unknown location" when no notebook matches or no script is loaded.
        LocationDisplay = notebook?.Label ?? "Unknown location";
    }

    private async Task MoveAsync()
    {
        if (CurrentScript is null)
        {
            return;
        }

        try
        {
            var tree = await _catalogService.ListTreeAsync();
            var notebookId = await MessageBox.PickCatalogLocationAsync(tree, CurrentScript.NotebookId);
            // A cancelled picker or the same notebook ends here without calling the service.
            if (notebookId is null || notebookId == CurrentScript.NotebookId)
            {
                return;
            }

            await _scriptService.MoveAsync(ScriptId, notebookId.Value);
            // Updated locally so the label refresh matches without reloading the script.
            CurrentScript.NotebookId = notebookId.Value;
            await RefreshLocationAsync();
            // Broadcast so other views listening for script changes can refresh.
            MessageBus.Current.SendMessage(new ScriptsChangedMessage());
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync("Could not move script", ex.Message);
        }
    }

    private async Task DuplicateAsync()
    {
        if (CurrentScript is null)
        {
            return;
        }

        // The copy puts unsaved editor text into the version object, so the draft carries it.
        PersistEditorToSelectedVersion();

        var version = FindVersion(SelectedVersionNumber);
        if (version is null)
        {
            await MessageBox.ShowAsync("Could not duplicate script", "This script has no version to copy.");
            return;
        }

        // The draft uses the selected type rather than the stored one; nothing is saved here, and
        // the add-script screen receives the draft.
        _navigation.NavigateToAddScript(NewScriptDraft.From(CurrentScript, version, SelectedScriptType));
    }

    private async Task RunAsync()
    {
        if (CurrentScript is null || FindVersion(SelectedVersionNumber) is null)
        {
            return;
        }

        // The selected version object holds the editor text when CurrentScript is passed to the
        // run below.
        PersistEditorToSelectedVersion();

        try
        {
            var environment = await _runPrompt.PromptAsync(
                CurrentScript.Name,
                SelectedScriptType,
                scriptContent: Content,
                scriptId: CurrentScript.Id);

            // Null means the prompt was dismissed, so nothing runs.
            if (environment is null)
            {
                return;
            }

            // The service run receives the dialog's progress and cancellation; the finished title
            // shows the exit code, such as "Run finished (exit 0)".
            await MessageBox.RunWithLiveOutputAsync(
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
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync("Run failed", ex.Message);
        }
    }

    private async Task SaveAsync()
    {
        if (CurrentScript is null)
        {
            return;
        }

        PersistEditorToSelectedVersion();

        try
        {
            // Applied before the request is built, so the stored name includes the extension when
            // the preference is on.
            ApplyAutoExtensionToName();
            await _scriptService.UpdateAsync(new UpdateScriptRequest
            {
                Id = CurrentScript.Id,
                Name = CurrentScript.Name,
                Description = CurrentScript.Description,
                Tags = CurrentScript.Tags,
                ScriptType = SelectedScriptType,
                Content = Content
            });
            // Reloads so the version list and default flag reflect what the service stored, and
            // shows the new default: the next save then starts from the content just saved.
            _selectedVersionNumber = 0;
            await LoadAsync();
            await MessageBox.ShowAsync("Script saved", $"\"{CurrentScript.Name}\" was saved on this computer.");
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync("Save failed", ex.Message);
        }
    }

    private async Task SetAsDefaultAsync()
    {
        // The flag is checked again because the property can change between enabling the command
        // and running it.
        if (CurrentScript is null || !CanSetAsDefault)
        {
            return;
        }

        try
        {
            // The reload reads the stored versions again, so the editor's unsaved text for the
            // selected version is put back after it.
            var unsaved = Content;
            await _scriptService.SetCurrentVersionAsync(CurrentScript.Id, SelectedVersionNumber);
            await LoadAsync();
            // For example, with unsaved text "x" in version 2, the reload shows the stored text
            // for 2, then this assignment, outside a sync, writes "x" back into version 2.
            Content = unsaved;
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync("Could not set default version", ex.Message);
        }
    }

    private async Task DeleteVersionAsync()
    {
        if (CurrentScript is null || !CanDeleteVersion)
        {
            return;
        }

        // Captured before the dialog awaits, so the version named in the prompt is the one
        // deleted.
        var versionNumber = SelectedVersionNumber;
        var confirmed = await MessageBox.ConfirmAsync(
            "Delete version",
            $"Delete version {versionNumber}? This cannot be undone. If it is the default, the newest remaining version becomes the default. Run history stays and is marked as deleted.",
            "Delete");

        if (!confirmed)
        {
            return;
        }

        try
        {
            await _scriptService.DeleteVersionAsync(CurrentScript.Id, versionNumber);
            MessageBus.Current.SendMessage(new ScriptsChangedMessage());
            // The deleted number is gone after the reload, so LoadAsync falls back to the default
            // or the newest version.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync("Could not delete version", ex.Message);
        }
    }

    private void ShowVersion(int versionNumber)
    {
        // The field is set directly, and Content is set under the sync flag, so no editor text is
        // copied into any version during the switch.
        _syncingVersion = true;
        _selectedVersionNumber = versionNumber;
        this.RaisePropertyChanged(nameof(SelectedVersionNumber));
        this.RaisePropertyChanged(nameof(SelectedVersionItem));
        Content = FindVersion(versionNumber)?.Content ?? string.Empty;
        _syncingVersion = false;
        // Raised after the flag is cleared, once the new selection and text are both in place.
        this.RaisePropertyChanged(nameof(CanSetAsDefault));
        this.RaisePropertyChanged(nameof(CanDeleteVersion));
    }

    private void RefreshVersionItems()
    {
        var keepVersion = _selectedVersionNumber;
        var defaultNumber = CurrentScript?.CurrentVersion?.VersionNumber ?? 0;
        // Ordered newest first, and only the version matching CurrentVersion's number is flagged
        // as the default.
        var items = (CurrentScript?.Versions ?? [])
            .OrderByDescending(version => version.VersionNumber)
            .Select(version => new ScriptVersionItem(version.VersionNumber, version.VersionNumber == defaultNumber))
            .ToArray();

        // The selection reads as none while the list is replaced, and is restored once the new
        // list is in place.
        _selectedVersionNumber = 0;
        ScriptVersionItems = items;
        this.RaisePropertyChanged(nameof(SelectedVersionItem));

        // For example, with versions 1, 2 and 3, default 2 and a previous selection of 5, the list
        // becomes 3, "2 · default", 1 and 2 is selected; with no default, 3 is selected.
        _selectedVersionNumber = items.Any(item => item.VersionNumber == keepVersion)
            ? keepVersion
            : defaultNumber != 0
                ? defaultNumber
                : items.FirstOrDefault()?.VersionNumber ?? 0;
        this.RaisePropertyChanged(nameof(SelectedVersionNumber));
        this.RaisePropertyChanged(nameof(SelectedVersionItem));
        this.RaisePropertyChanged(nameof(CanSetAsDefault));
        this.RaisePropertyChanged(nameof(CanDeleteVersion));
    }

    private void LoadContentFromSelectedVersion()
    {
        // Skipped when a sync is already loading text, so the text is not loaded twice.
        if (_syncingVersion)
        {
            return;
        }

        _syncingVersion = true;
        Content = FindVersion(_selectedVersionNumber)?.Content ?? string.Empty;
        _syncingVersion = false;
    }

    private void PersistEditorToSelectedVersion()
    {
        // This only changes the in-memory object and does nothing when no version matches, such as
        // before the first load.
        var version = FindVersion(_selectedVersionNumber);
        if (version is not null)
        {
            version.Content = _content;
        }
    }

    private ScriptVersion? FindVersion(int versionNumber)
    {
        // Falls back to CurrentVersion when the Versions list is null or lacks that number.
        return CurrentScript?.Versions?.FirstOrDefault(version => version.VersionNumber == versionNumber)
               ?? (CurrentScript?.CurrentVersion?.VersionNumber == versionNumber ? CurrentScript.CurrentVersion : null);
    }
}

/// <summary>
/// A row in the version picker; Display reads "3 · default" for the default version and "3"
/// otherwise.
/// </summary>
public sealed class ScriptVersionItem
{
    public ScriptVersionItem(int versionNumber, bool isDefault)
    {
        VersionNumber = versionNumber;
        IsDefault = isDefault;
    }

    public int VersionNumber { get; }
    public bool IsDefault { get; }
    public string Display => IsDefault ? $"{VersionNumber} · default" : VersionNumber.ToString();
}
