/*
 * Shows a script's saved parameter sets and the parameters found in its content, so named value
 * sets can be loaded, saved, saved under a new name or deleted. Picking a set copies its values
 * into the editable Parameters list. Each save or delete goes through the script service and then
 * calls ReloadAsync, which rebuilds Sets, rediscovers Parameters and restores the selection. The
 * fields _content and _scriptType feed parameter discovery, and _applyingSet stops the SelectedSet
 * setter from overwriting values while ReloadAsync swaps the selection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;

namespace TeldaNor.Desktop.ViewModels;

public sealed class ScriptParameterSetsViewModel : ViewModelBase
{
    private readonly IScriptService _scriptService;
    private readonly INavigationService _navigation;
    private readonly IToastService _toasts;
    /// <summary>
    /// True only while ReloadAsync clears and restores the selection, so those assignments do not
    /// trigger ApplySet.
    /// </summary>
    private bool _applyingSet;
    private ScriptParameterSet? _selectedSet;
    private string? _setStatus;
    private TeldaNor.Core.Enums.ScriptType _scriptType;

    public ScriptParameterSetsViewModel(
        Guid scriptId,
        IScriptService scriptService,
        INavigationService navigation,
        IToastService toasts,
        bool isFullView)
    {
        ScriptId = scriptId;
        IsFullView = isFullView;
        _scriptService = scriptService;
        _navigation = navigation;
        _toasts = toasts;

        OpenFullViewCommand = ReactiveCommand.Create(OpenFullView);
        ExitFullViewCommand = ReactiveCommand.Create(ExitFullView);
        CollapseCommand = ReactiveCommand.Create(() => CollapseRequested?.Invoke());
        // Save and Delete act on the selected set, so they stay disabled until one is selected;
        // Save as is always enabled.
        var canPersistSelected = this
                .WhenAnyValue(vm => vm.SelectedSet)
                .Select(set => set is not null);
        SaveSetCommand = ReactiveCommand.CreateFromTask(
            SaveSetAsync,
            canPersistSelected);
        SaveAsSetCommand = ReactiveCommand.CreateFromTask(SaveAsSetAsync);
        DeleteSetCommand = ReactiveCommand.CreateFromTask(DeleteSetAsync, canPersistSelected);

        // The initial load is not awaited, so Sets and Parameters stay empty until it completes.
        _ = ReloadAsync();
    }

    public Guid ScriptId { get; }

    public bool IsFullView { get; }

    private string _scriptName = "Script";
    public string ScriptName
    {
        get => _scriptName;
        private set => this.RaiseAndSetIfChanged(ref _scriptName, value);
    }

    /// <summary>
    /// Computed from ScriptName, so ReloadAsync raises its change by hand after updating the name.
    /// </summary>
    public string Title => IsFullView
        ? $"Parameter sets · {ScriptName}"
        : "Parameter sets";

    public ObservableCollection<ScriptParameterSet> Sets { get; } = [];

    public ObservableCollection<ScriptParameterItem> Parameters { get; } = [];

    public bool HasSavedSets => Sets.Count > 0;

    public bool HasScriptParameters => Parameters.Count > 0;

    public bool HasSelectedSet => SelectedSet is not null;

    public bool HasSetStatus => !string.IsNullOrWhiteSpace(SetStatus);

    /// <summary>
    /// Depends on HasScriptParameters, which is why RefreshParameters raises Hint as well.
    /// </summary>
    public string Hint => HasScriptParameters
        ? "Save named values to reuse when you run this script."
        : "Add TeldaNor:name markers in the script, then save a named set of values here.";

    /// <summary>
    /// Has no change notification of its own; ReloadAsync raises it after assigning.
    /// </summary>
    public string Summary { get; private set; } = "No sets yet.";

    public ScriptParameterSet? SelectedSet
    {
        get => _selectedSet;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedSet, value);
            // HasSelectedSet is computed from this property and needs its own notification.
            this.RaisePropertyChanged(nameof(HasSelectedSet));
            // Only a user's pick applies the set's values; a null selection leaves the current
            // values as they are.
            if (!_applyingSet && value is not null)
            {
                ApplySet(value);
            }
        }
    }

    public string? SetStatus
    {
        get => _setStatus;
        private set
        {
            this.RaiseAndSetIfChanged(ref _setStatus, value);
            this.RaisePropertyChanged(nameof(HasSetStatus));
        }
    }

    public Action? CollapseRequested { get; set; }
    public Action? OpenFullViewRequested { get; set; }
    public bool ShowCollapseButton => !IsFullView;
    public ICommand OpenFullViewCommand { get; }
    public ICommand ExitFullViewCommand { get; }
    public ICommand CollapseCommand { get; }

    public ReactiveCommand<Unit, Unit> SaveSetCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveAsSetCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteSetCommand { get; }

    /// <summary>
    /// Lets the caller supply the script text being edited; null becomes empty, and the parameters
    /// are rediscovered at once while edited values are kept by name.
    /// </summary>
    public void RefreshFrom(string content, TeldaNor.Core.Enums.ScriptType scriptType)
    {
        _content = content ?? string.Empty;
        _scriptType = scriptType;
        RefreshParameters();
    }

    private string _content = string.Empty;

    /// <summary>
    /// With selectId the matching set is reselected and its values applied; without it the current
    /// selection is kept by id, if it still exists, but its values are not reapplied, so unsaved
    /// edits survive.
    /// </summary>
    public async Task ReloadAsync(Guid? selectId = null)
    {
        var script = await _scriptService.GetByIdAsync(ScriptId);
        if (script is not null)
        {
            ScriptName = script.Name;
            _scriptType = script.Type;
            // Content passed in through RefreshFrom takes precedence; the stored current version
            // is used only while nothing has been supplied.
            if (string.IsNullOrEmpty(_content))
            {
                _content = script.CurrentVersion?.Content ?? string.Empty;
            }

            this.RaisePropertyChanged(nameof(Title));
        }

        // Captured before the selection is cleared below, which would otherwise lose the id.
        var keepId = selectId ?? SelectedSet?.Id;
        var sets = await _scriptService.ListParameterSetsAsync(ScriptId);

        _applyingSet = true;
        SelectedSet = null;
        Sets.Clear();
        foreach (var set in sets)
        {
            Sets.Add(set);
        }

        // For example 0 gives "No sets yet.", 1 gives "1 set" and 3 gives "3 sets".
        Summary = Sets.Count switch
        {
            0 => "No sets yet.",
            1 => "1 set",
            var n => $"{n} sets"
        };
        this.RaisePropertyChanged(nameof(HasSavedSets));
        this.RaisePropertyChanged(nameof(Summary));

        RefreshParameters();

        // If the kept id is no longer in the list, as after a delete, the selection ends up null.
        SelectedSet = keepId is { } id
            ? Sets.FirstOrDefault(set => set.Id == id)
            : null;
        _applyingSet = false;
        // Reapplied explicitly because _applyingSet suppressed the setter; SetStatus reads
        // "Loaded" until a caller replaces it.
        if (SelectedSet is not null && selectId is not null)
        {
            ApplySet(SelectedSet);
        }
    }

    private void RefreshParameters()
    {
        // Snapshot of the current values by exact, case-sensitive name; names must be unique,
        // since ToDictionary throws on a duplicate key.
        var values = Parameters.ToDictionary(
            item => item.Name,
            item => item.Value,
            StringComparer.Ordinal);

        Parameters.Clear();
        foreach (var param in ScriptParameters.Discover(_content, _scriptType))
        {
            // A parameter still in the script keeps its edited value; a new one starts from its
            // default, or empty when it has none.
            var value = values.TryGetValue(param.Name, out var existing)
                ? existing
                : param.DefaultValue ?? string.Empty;
            Parameters.Add(new ScriptParameterItem(param.Name, value, param.IsSensitive));
        }

        this.RaisePropertyChanged(nameof(HasScriptParameters));
        this.RaisePropertyChanged(nameof(Hint));
    }

    /// <summary>
    /// Only parameters present both in the script and in the set change; those the set lacks keep
    /// their value, and set entries for names no longer in the script are ignored. Names are
    /// matched ordinally, so "Env" and "env" differ.
    /// </summary>
    private void ApplySet(ScriptParameterSet set)
    {
        var map = set.Values.ToDictionary(
            item => item.Name,
            item => item.Value,
            StringComparer.Ordinal);

        foreach (var param in Parameters)
        {
            if (map.TryGetValue(param.Name, out var value))
            {
                param.Value = value;
            }
        }

        SetStatus = $"Loaded \"{set.Name}\".";
    }

    private void OpenFullView()
    {
        // A host that handles the request itself takes precedence over navigation.
        if (OpenFullViewRequested is not null)
        {
            OpenFullViewRequested();
        }
        else
        {
            _navigation.NavigateToParameterSets(ScriptId);
        }
    }

    private void ExitFullView()
    {
        // With nothing to go back to, this does nothing.
        if (_navigation.CanGoBack)
        {
            _navigation.GoBack();
        }
    }

    private async Task SaveSetAsync()
    {
        if (SelectedSet is null)
        {
            return;
        }

        // Stores the current values under the selected set's name.
        await PersistAsync(SelectedSet.Name);
    }

    private async Task SaveAsSetAsync()
    {
        // The prompt is prefilled with the selected set's name; a null result means the dialog was
        // cancelled.
        var name = await Dialogs.MessageBox.AskNameAsync(
            "Save parameter set as",
            "Set name, e.g. prod",
            SelectedSet?.Name);
        if (name is null)
        {
            return;
        }

        // The name is checked and trimmed before saving; on failure the returned error text is
        // shown instead.
        if (!ScriptParameters.TryNormalizeSetName(name, out var trimmed, out var error))
        {
            await Dialogs.MessageBox.ShowAsync("Could not save parameter set", error!);
            return;
        }

        await PersistAsync(trimmed);
    }

    private async Task PersistAsync(string name)
    {
        try
        {
            // Null values are stored as empty strings, and each value carries its sensitive flag.
            var values = Parameters
                .Select(item => new ScriptParameterValue(
                    item.Name,
                    item.Value ?? string.Empty,
                    item.IsSensitive))
                .ToList();
            var saved = await _scriptService.SaveParameterSetAsync(ScriptId, name, values);
            // Reselects and reapplies the saved set; the status set afterwards replaces the
            // "Loaded" text that reload leaves.
            await ReloadAsync(saved.Id);
            SetStatus = $"Saved \"{saved.Name}\".";
            _toasts.Show($"Saved parameter set \"{saved.Name}\".", ToastKind.Info);
        }
        catch (Exception ex)
        {
            await Dialogs.MessageBox.ShowAsync("Could not save parameter set", ex.Message);
        }
    }

    private async Task DeleteSetAsync()
    {
        if (SelectedSet is null)
        {
            return;
        }

        try
        {
            // Taken before the reload, which clears SelectedSet once the deleted set is gone from
            // the list.
            var name = SelectedSet.Name;
            await _scriptService.DeleteParameterSetAsync(ScriptId, SelectedSet.Id);
            // No id is passed, and the remembered id is the deleted set's, so the selection
            // becomes null.
            await ReloadAsync();
            SetStatus = $"Deleted \"{name}\".";
            _toasts.Show($"Deleted parameter set \"{name}\".", ToastKind.Info);
        }
        catch (Exception ex)
        {
            await Dialogs.MessageBox.ShowAsync("Could not delete parameter set", ex.Message);
        }
    }
}
