/*
 * Collects the choices for running one script: where it runs, which Docker image, which
 * credentials to inject, extra environment variables and script parameter values. It also manages
 * named parameter sets saved through IScriptService. The constructor seeds every collection from
 * its arguments and from parameters found in the script text, then wires the commands. Property
 * setters raise notifications for the computed properties that depend on them. Named sets are
 * loaded, saved, deleted and reloaded through the service, and the _applyingSet flag, shared by
 * ApplySet, ReloadSetsAsync and the SelectedSet setter, keeps a reload from overwriting values
 * being edited. AcceptAsync validates and builds the request, stores the results in Request and
 * Accepted, and then invokes Close.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using TeldaNor.Core.Credentials;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Runtimes;
using TeldaNor.Core.Scripts;

namespace TeldaNor.Desktop.ViewModels;

public sealed class RunOptionsViewModel : ViewModelBase
{
    /// <summary>
    /// Set management needs both the script id and the service, so SaveSetAsync, DeleteSetAsync and
    /// ReloadSetsAsync return at once when either is null.
    /// </summary>
    private readonly Guid? _scriptId;
    private readonly IScriptService? _scripts;
    /// <summary>
    /// Used only by EnsureDockerImages, which builds the image options from it when a Docker run is
    /// first chosen.
    /// </summary>
    private readonly IReadOnlyList<DockerManagedImage> _managedImages;
    private readonly string? _preferredDockerImage;
    /// <summary>
    /// Optional callback that receives the chosen target once a run is accepted, before Close is
    /// invoked.
    /// </summary>
    private readonly Func<ExecutionTarget, Task>? _persistExecutionTarget;
    private bool _advancedExpanded;
    /// <summary>
    /// While true, a change to SelectedSet updates the selection without copying the set's values
    /// into Parameters.
    /// </summary>
    private bool _applyingSet;
    private string? _error;
    private string? _setStatus;
    private ExecutionTarget _executionTarget;
    private DockerRunImageOption? _selectedDockerImage;
    private ScriptParameterSet? _selectedSet;
    private string _setName = string.Empty;

    /// <summary>
    /// Lists every member of the enum, so a target added to ExecutionTarget appears here with no
    /// other change.
    /// </summary>
    public ExecutionTarget[] ExecutionTargets { get; } = Enum.GetValues<ExecutionTarget>();

    public ObservableCollection<ScriptParameterItem> Parameters { get; } = new();
    public ObservableCollection<ScriptParameterSet> ParameterSets { get; } = new();
    public ObservableCollection<CustomEnvVarItem> ExtraVariables { get; } = new();
    public ObservableCollection<DockerRunImageOption> DockerImages { get; } = new();

    public RunOptionsViewModel(
        string scriptName,
        ExecutionTarget executionTarget,
        ScriptType scriptType,
        IReadOnlyList<CloudCredentialOverview> credentials,
        IReadOnlyList<DockerManagedImage>? dockerImages = null,
        string? preferredDockerImage = null,
        string? scriptContent = null,
        Guid? scriptId = null,
        IReadOnlyList<ScriptParameterSet>? parameterSets = null,
        IScriptService? scripts = null,
        Func<ExecutionTarget, Task>? persistExecutionTarget = null)
    {
        ScriptName = scriptName;
        ScriptType = scriptType;
        _executionTarget = executionTarget;
        _scriptId = scriptId;
        _scripts = scripts;
        // A null image list becomes an empty array, so ForScript always receives a list.
        _managedImages = dockerImages ?? Array.Empty<DockerManagedImage>();
        _preferredDockerImage = preferredDockerImage;
        _persistExecutionTarget = persistExecutionTarget;
        HasCredentials = credentials.Count > 0;
        Credentials = new ObservableCollection<SelectableCredentialItem>(
            credentials.Select(item => new SelectableCredentialItem(item)));
        // Starts with one blank row so the editor never opens empty. TryBuildRequest skips fully
        // blank rows.
        ExtraVariables.Add(new CustomEnvVarItem());

        foreach (var parameter in ScriptParameters.Discover(scriptContent, scriptType))
        {
            // A sensitive parameter always starts empty, even when the script declares a default
            // for it. Other parameters start with their default, or an empty string when there is
            // none.
            Parameters.Add(new ScriptParameterItem(
                parameter.Name,
                parameter.IsSensitive ? string.Empty : parameter.DefaultValue ?? string.Empty,
                parameter.IsSensitive));
        }

        if (parameterSets is not null)
        {
            foreach (var set in parameterSets)
                ParameterSets.Add(set);
        }

        // Loads image options only when the initial target is Docker. The ExecutionTarget setter
        // calls this again if the target changes later.
        EnsureDockerImages();

        RunCommand = ReactiveCommand.CreateFromTask(AcceptAsync);
        CancelCommand = ReactiveCommand.Create(Cancel);
        AddVariableCommand = ReactiveCommand.Create(() => ExtraVariables.Add(new CustomEnvVarItem()));
        RemoveVariableCommand = ReactiveCommand.Create<CustomEnvVarItem>(item =>
        {
            ExtraVariables.Remove(item);
            // Removing the last row adds a fresh blank one, so at least one row always remains.
            if (ExtraVariables.Count == 0)
                ExtraVariables.Add(new CustomEnvVarItem());
        });
        SaveSetCommand = ReactiveCommand.CreateFromTask(SaveSetAsync);
        DeleteSetCommand = ReactiveCommand.CreateFromTask(DeleteSetAsync);
    }

    public string ScriptName { get; }
    public ScriptType ScriptType { get; }

    public ExecutionTarget ExecutionTarget
    {
        get => _executionTarget;
        set
        {
            // Returning early skips the dependent notifications and the image loading when the
            // same target is set again.
            if (_executionTarget == value) return;
            this.RaiseAndSetIfChanged(ref _executionTarget, value);
            this.RaisePropertyChanged(nameof(IsDockerRun));
            this.RaisePropertyChanged(nameof(TargetDisplay));
            this.RaisePropertyChanged(nameof(Prompt));
            this.RaisePropertyChanged(nameof(DockerImageHint));
            this.RaisePropertyChanged(nameof(HasDockerImageHint));
            // Image options are built lazily, the first time Docker is chosen, and are kept if the
            // user switches away and back.
            EnsureDockerImages();
        }
    }

    public string TargetDisplay => ExecutionTarget == ExecutionTarget.Docker ? "in Docker" : "locally";
    public string Prompt => $"Run \"{ScriptName}\" {TargetDisplay}?";
    public bool IsDockerRun => ExecutionTarget == ExecutionTarget.Docker;

    public bool HasCredentials { get; }
    public bool HasNoCredentials => !HasCredentials;
    public ObservableCollection<SelectableCredentialItem> Credentials { get; }
    public bool HasParameters => Parameters.Count > 0;
    /// <summary>
    /// Saving and deleting sets needs a saved script, the service and at least one discovered
    /// parameter.
    /// </summary>
    public bool CanManageSets => _scriptId is not null && _scripts is not null && HasParameters;
    public bool HasSavedSets => ParameterSets.Count > 0;

    public string DetailsHint => HasParameters
        ? "Set script parameters, then run. Save a named set to reuse these values next time."
        : "Continue to run, or expand advanced options to inject credentials or custom environment variables.";

    public DockerRunImageOption? SelectedDockerImage
    {
        get => _selectedDockerImage;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedDockerImage, value);
            this.RaisePropertyChanged(nameof(DockerImageHint));
            this.RaisePropertyChanged(nameof(HasDockerImageHint));
        }
    }

    public ScriptParameterSet? SelectedSet
    {
        get => _selectedSet;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedSet, value);
            this.RaisePropertyChanged(nameof(HasSelectedSet));

            // A selection made by the user copies the set's values into Parameters. A selection
            // made during a reload does not, because the flag is set.
            if (_applyingSet) return;
            if (value is not null)
                ApplySet(value);
        }
    }

    public bool HasSelectedSet => SelectedSet is not null;

    public string SetName
    {
        get => _setName;
        set => this.RaiseAndSetIfChanged(ref _setName, value ?? string.Empty);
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

    public bool HasSetStatus => !string.IsNullOrWhiteSpace(SetStatus);

    public string? DockerImageHint
    {
        get
        {
            // Only one hint shows at a time, chosen in this order: image not built, image for
            // another script type, then extra contents. No hint shows for a local run or when no
            // image is selected.
            if (!IsDockerRun || SelectedDockerImage is null) return null;

            if (!SelectedDockerImage.IsPresent)
                return "This image is not built yet. Build it under Runtime → Docker images.";

            if (!SelectedDockerImage.MatchesScriptType)
                return $"This image is for {SelectedDockerImage.Name}. The {ScriptType} interpreter still has to exist in that image.";

            if (!string.IsNullOrWhiteSpace(SelectedDockerImage.Decorations))
                return $"Includes {SelectedDockerImage.Decorations}.";

            return null;
        }
    }

    public bool HasDockerImageHint => !string.IsNullOrWhiteSpace(DockerImageHint);

    public bool AdvancedExpanded
    {
        get => _advancedExpanded;
        set => this.RaiseAndSetIfChanged(ref _advancedExpanded, value);
    }

    public string? Error
    {
        get => _error;
        private set
        {
            this.RaiseAndSetIfChanged(ref _error, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(Error);
    public bool Accepted { get; private set; }
    public RunEnvironmentRequest? Request { get; private set; }

    public ReactiveCommand<Unit, Unit> RunCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> AddVariableCommand { get; }
    public ReactiveCommand<CustomEnvVarItem, Unit> RemoveVariableCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveSetCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteSetCommand { get; }
    public Action? Close { get; set; }

    private void ApplySet(ScriptParameterSet set)
    {
        _applyingSet = true;
        SetName = set.Name;

        // The comparison is ordinal and case-sensitive. ToDictionary throws ArgumentException if
        // two saved values share a name.
        var values = set.Values.ToDictionary(item => item.Name, item => item.Value, StringComparer.Ordinal);
        foreach (var item in Parameters)
        {
            // Parameters the set does not mention keep their current values. Saved names that
            // match no current parameter are ignored.
            if (values.TryGetValue(item.Name, out var value))
                item.Value = value;
        }

        _applyingSet = false;
        SetStatus = $"Loaded \"{set.Name}\".";
    }

    private async Task SaveSetAsync()
    {
        // Returns silently when the view model was built without a script id or a service.
        if (_scripts is null || _scriptId is not Guid scriptId) return;

        // An invalid name is reported through Error, and nothing is saved.
        if (!ScriptParameters.TryNormalizeSetName(SetName, out var setName, out var nameError))
        {
            Error = nameError;
            return;
        }

        try
        {
            // Saves every parameter, including empty sensitive ones, and then reloads the list
            // with the saved set selected.
            var saved = await _scripts.SaveParameterSetAsync(scriptId, setName, CurrentParameterValues());
            await ReloadSetsAsync(saved.Id);
            Error = null;
            SetStatus = $"Saved \"{saved.Name}\".";
        }
        catch (Exception ex)
        {
            // Any failure, from the service or from the reload, is shown as the message, and the
            // set status is left as it was.
            Error = ex.Message;
        }
    }

    private async Task DeleteSetAsync()
    {
        if (_scripts is null || _scriptId is not Guid scriptId || SelectedSet is null) return;

        try
        {
            // The name is read before deletion so the status message can still quote it once the
            // reload clears the selection.
            var name = SelectedSet.Name;
            await _scripts.DeleteParameterSetAsync(scriptId, SelectedSet.Id);
            // Reloading with null leaves no set selected, and the next line clears the name box.
            await ReloadSetsAsync(null);
            SetName = string.Empty;
            Error = null;
            SetStatus = $"Deleted \"{name}\".";
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    private async Task ReloadSetsAsync(Guid? selectId)
    {
        if (_scripts is null || _scriptId is not Guid scriptId) return;

        var sets = await _scripts.ListParameterSetsAsync(scriptId);
        ParameterSets.Clear();
        foreach (var set in sets)
            ParameterSets.Add(set);
        // ParameterSets raises no notification for this computed property, so it is raised here
        // after the list is rebuilt.
        this.RaisePropertyChanged(nameof(HasSavedSets));

        _applyingSet = true;
        // Selection happens with the flag set, so the set's stored values do not overwrite the
        // parameters on screen. For example, after a save the saved set is selected again and the
        // values stay as typed.
        SelectedSet = selectId is null ? null : ParameterSets.FirstOrDefault(set => set.Id == selectId);
        _applyingSet = false;

        // Copies the name of the reselected set back into the name box, so the box and the
        // selection agree after a save.
        if (SelectedSet is not null)
            SetName = SelectedSet.Name;
    }

    /// <summary>
    /// Saving keeps every parameter, with a null value turned into an empty string.
    /// </summary>
    private IReadOnlyList<ScriptParameterValue> CurrentParameterValues()
        => Parameters
            .Select(item => new ScriptParameterValue(item.Name, item.Value ?? string.Empty, item.IsSensitive))
            .ToList();

    /// <summary>
    /// A sensitive parameter with no value is left out of the run, while a non-sensitive empty one
    /// is kept. For example, a sensitive token left blank is dropped, but a blank non-sensitive
    /// region is sent as an empty string.
    /// </summary>
    private IReadOnlyList<ScriptParameterValue> RunParameterValues()
        => Parameters
            .Where(item => !item.IsSensitive || !string.IsNullOrEmpty(item.Value))
            .Select(item => new ScriptParameterValue(item.Name, item.Value ?? string.Empty, item.IsSensitive))
            .ToList();

    private async Task AcceptAsync()
    {
        if (!TryBuildRequest(out var request, out var error))
        {
            Error = error;
            // Any failure opens the advanced section, except a Docker run with no image selected
            // at all.
            if (!IsDockerRun || SelectedDockerImage is not null)
                AdvancedExpanded = true;
            return;
        }

        Error = null;
        // Request and Accepted are both set before the target is persisted and Close is invoked.
        Request = request;
        Accepted = true;
        if (_persistExecutionTarget is not null)
            await _persistExecutionTarget(ExecutionTarget);

        Close?.Invoke();
    }

    private void Cancel()
    {
        // Clears Request so that no earlier result remains after a cancel.
        Accepted = false;
        Request = null;
        Close?.Invoke();
    }

    private void EnsureDockerImages()
    {
        if (!IsDockerRun)
            return;

        // Image options are filled only once. Later calls keep the existing list.
        if (DockerImages.Count == 0)
        {
            foreach (var option in DockerRunImageOption.ForScript(ScriptType, _managedImages))
                DockerImages.Add(option);
        }

        // A selection that already exists, including one the user picked, is left unchanged.
        SelectedDockerImage ??= DockerRunImageOption.DefaultFor(DockerImages, _preferredDockerImage);
    }

    private bool TryBuildRequest(out RunEnvironmentRequest request, out string error)
    {
        // Both out values must be assigned before any early return, so a failed build returns an
        // empty request.
        request = new RunEnvironmentRequest();
        error = string.Empty;

        var credentialIds = Credentials
            .Where(item => item.IsSelected)
            .Select(item => item.Id)
            .ToList();

        var variables = new List<RunEnvironmentVariable>();
        foreach (var item in ExtraVariables)
        {
            var hasName = !string.IsNullOrWhiteSpace(item.Name);
            var hasValue = !string.IsNullOrWhiteSpace(item.Value);
            // A row with neither a name nor a value is skipped. A row with a value but a blank
            // name still goes through name validation.
            if (!hasName && !hasValue) continue;

            // On failure, the error set by TryNormalize is returned as the message, and all other
            // rows are left unchecked.
            if (!EnvironmentVariableName.TryNormalize(item.Name, out var name, out error))
                return false;

            variables.Add(new RunEnvironmentVariable(name, item.Value ?? string.Empty));
        }

        string? dockerImage = null;
        if (IsDockerRun)
        {
            // The image reference is trimmed, so an option whose image is only whitespace fails
            // like a missing selection.
            dockerImage = SelectedDockerImage?.Image?.Trim();
            if (string.IsNullOrWhiteSpace(dockerImage))
            {
                error = "Select a Docker image to run in.";
                return false;
            }
        }

        // Uses the selected set's name first. Otherwise it uses the typed name, if that name
        // passes validation, and otherwise null. For example, with no set selected, a typed name
        // that passes gives its normalized form, and one that fails gives null.
        string? parameterSetName = SelectedSet?.Name;
        if (string.IsNullOrWhiteSpace(parameterSetName) &&
            ScriptParameters.TryNormalizeSetName(SetName, out var normalizedSetName, out _))
        {
            parameterSetName = normalizedSetName;
        }

        request = new RunEnvironmentRequest
        {
            ExecutionTarget = ExecutionTarget,
            CredentialIds = credentialIds,
            ExtraVariables = variables,
            Parameters = RunParameterValues(),
            ParameterSetName = parameterSetName,
            DockerImage = dockerImage
        };

        // Resets the error, which the name validation calls above may have written to.
        error = string.Empty;
        return true;
    }
}
