/*
 * Option wrappers give each schedule condition kind, trigger kind, script and parameter set a
 * display string, and each wrapper's ToString returns that string for controls without a template.
 * ScheduleEditorStepItem holds the editable state of one schedule step. It is filled from a saved
 * SaveScheduleStepRequest or starts blank, and ToRequest turns it back into a request. Edits to
 * script, parameter set, label, condition, exit code and condition text raise StepChanged.
 * Choosing a script with a different id reloads the parameter-set list through the supplied
 * loader, and a counter drops loads that have been overtaken.
 */
using System.Collections.ObjectModel;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Scheduling;
using TeldaNor.Core.Scripts;
using ReactiveUI;
namespace TeldaNor.Desktop.ViewModels;

public sealed class ScheduleConditionOption
{
    public ScheduleConditionOption(Core.Scheduling.ScheduleConditionKind kind)
    {
        Kind = kind;
        // The label is looked up once here, so Name stays fixed for the option's lifetime.
        Name = Core.Scheduling.ScheduleConditionDisplay.Label(kind);
    }

    public Core.Scheduling.ScheduleConditionKind Kind { get; }

    public string Name { get; }

    public override string ToString() => Name;
}

public sealed class ScheduleTriggerOption(Core.Scheduling.ScheduleTriggerKind kind, string name)
{
    public Core.Scheduling.ScheduleTriggerKind Kind { get; } = kind;

    public string Name { get; } = name;

    public override string ToString() => Name;
}

public sealed class ScheduleScriptOption
{
    public ScheduleScriptOption(ScriptOverview overview)
    {
        Id = overview.Id;
        Name = overview.Name;
        Location = overview.LocationDisplay;
    }

    public Guid Id { get; }

    public string Name { get; }

    public string Location { get; }

    public string Display => $"{Name} · {Location}";

    /// <summary>
    /// Returning Display rather than Name lets a plain list show the script's location next to its
    /// name, joined by a middle dot.
    /// </summary>
    public override string ToString() => Display;
}

public sealed class ScheduleParameterSetOption
{
    public ScheduleParameterSetOption(Guid? id, string name)
    {
        Id = id;
        Name = name;
    }

    public Guid? Id { get; }

    public string Name { get; }

    public bool IsNone => Id is null;

    public override string ToString() => Name;

    /// <summary>
    /// A single shared instance with a null Id. Reloads add this same object to the list, so the
    /// selection and the list entry stay the same reference.
    /// </summary>
    public static ScheduleParameterSetOption None { get; } = new(null, "None");
}

public sealed class ScheduleEditorStepItem : ReactiveObject
{
    /// <summary>
    /// Called with a script id to fetch that script's parameter sets. Any exception it throws is
    /// swallowed by ReloadParameterSetsAsync.
    /// </summary>
    private readonly Func<Guid, Task<IReadOnlyList<ScriptParameterSet>>> _loadParameterSets;
    /// <summary>
    /// Used only for the constructor's first reload, so the saved set is selected again once the
    /// sets arrive.
    /// </summary>
    private readonly string? _initialParameterSetName;
    private ScheduleScriptOption? _selectedScript;
    private ScheduleConditionOption _selectedCondition;
    private ScheduleParameterSetOption _selectedParameterSet = ScheduleParameterSetOption.None;
    private string? _label;
    private bool _pinVersion;
    private int _pinnedVersionNumber;
    private int _exitCode;
    private string? _conditionText;
    private ExecutionTarget _executionTarget = ExecutionTarget.Local;
    private string? _dockerImage;
    /// <summary>
    /// Bumped by every reload. A load whose number no longer matches after its await is discarded,
    /// so a slow load for an earlier script cannot fill the list for the current one.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// A saved step (<paramref name="existing"/>) brings back its script, condition, pin, target
    /// and parameter set; a new step starts on the first condition and no script.
    /// </summary>
    public ScheduleEditorStepItem(IReadOnlyList<ScheduleScriptOption> scripts,
        IReadOnlyList<ScheduleConditionOption> conditions,
        Func<Guid, Task<IReadOnlyList<ScriptParameterSet>>> loadParameterSets,
        SaveScheduleStepRequest? existing, bool isFirst)
    {
        Scripts = scripts;
        Conditions = conditions;
        _loadParameterSets = loadParameterSets;
        IsFirst = isFirst;
        ParameterSets = [ScheduleParameterSetOption.None];
        // For a new step, existing?.EntryConditionKind is null and matches no option, so the first
        // condition is used. An empty conditions list throws here.
        _selectedCondition = conditions.FirstOrDefault(option => option.Kind == existing?.EntryConditionKind)
            ?? conditions[0];
        if (existing is null)
            return;

        Id = existing.Id;
        _label = existing.Label;
        // A null PinVersionNumber means unpinned, and the pinned number then defaults to 0.
        _pinVersion = existing.PinVersionNumber is not null;
        _pinnedVersionNumber = existing.PinVersionNumber ?? 0;
        _exitCode = existing.EntryConditionExitCode ?? 0;
        _conditionText = existing.EntryConditionText;
        _executionTarget = existing.Environment.ExecutionTarget;
        _dockerImage = existing.Environment.DockerImage;
        _initialParameterSetName = existing.Environment.ParameterSetName;
        // Set through the field so the setter's reload (which forgets the saved set) does not run.
        _selectedScript = scripts.FirstOrDefault(option => option.Id == existing.ScriptId);
        // The reload is not awaited. If the saved script id is not in scripts, _selectedScript
        // stays null and the reload only resets the list to None.
        _ = ReloadParameterSetsAsync(_selectedScript?.Id, _initialParameterSetName);
    }

    public Guid? Id { get; }

    public bool IsFirst { get; }

    public IReadOnlyList<ScheduleScriptOption> Scripts { get; }

    public IReadOnlyList<ScheduleConditionOption> Conditions { get; }

    public ObservableCollection<ScheduleParameterSetOption> ParameterSets { get; }

    public event EventHandler? StepChanged;

    public ScheduleScriptOption? SelectedScript
    {
        get => _selectedScript;
        set
        {
            // A same-id option only refreshes the reference; parameter sets are reloaded and
            // StepChanged raised only when the script id actually differs.
            if (_selectedScript?.Id == value?.Id)
                this.RaiseAndSetIfChanged(ref _selectedScript, value);
            else
            {
                this.RaiseAndSetIfChanged(ref _selectedScript, value);
                // StepChanged fires before the reload begins. The reload then sets
                // SelectedParameterSet to None, which raises StepChanged a second time.
                StepChanged?.Invoke(this, EventArgs.Empty);
                _ = ReloadParameterSetsAsync(value?.Id);
            }
        }
    }

    public ScheduleParameterSetOption SelectedParameterSet
    {
        get => _selectedParameterSet;
        set
        {
            // Null is coerced to None so ParameterSetName and ToRequest never dereference a null
            // selection.
            this.RaiseAndSetIfChanged(ref _selectedParameterSet, value ?? ScheduleParameterSetOption.None);
            StepChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// None maps to null, so the saved request carries no parameter-set name.
    /// </summary>
    public string? ParameterSetName => SelectedParameterSet.IsNone ? null : SelectedParameterSet.Name;

    public string? Label
    {
        get => _label;
        set
        {
            this.RaiseAndSetIfChanged(ref _label, value);
            StepChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool PinVersion
    {
        get => _pinVersion;
        set => this.RaiseAndSetIfChanged(ref _pinVersion, value);
    }

    public int PinnedVersionNumber
    {
        get => _pinnedVersionNumber;
        set => this.RaiseAndSetIfChanged(ref _pinnedVersionNumber, value);
    }

    public ScheduleConditionOption SelectedCondition
    {
        get => _selectedCondition;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedCondition, value);
            // NeedsExitCode and NeedsText are derived from the condition, so bindings to them are
            // told to refresh here.
            this.RaisePropertyChanged(nameof(NeedsExitCode));
            this.RaisePropertyChanged(nameof(NeedsText));
            StepChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public int ExitCode
    {
        get => _exitCode;
        set
        {
            this.RaiseAndSetIfChanged(ref _exitCode, value);
            StepChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string? ConditionText
    {
        get => _conditionText;
        set
        {
            this.RaiseAndSetIfChanged(ref _conditionText, value);
            StepChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ExecutionTarget ExecutionTarget
    {
        get => _executionTarget;
        set
        {
            this.RaiseAndSetIfChanged(ref _executionTarget, value);
            this.RaisePropertyChanged(nameof(IsDocker));
        }
    }

    /// <summary>Two-state Local ↔ Docker selector.</summary>
    public bool IsDocker
    {
        get => ExecutionTarget == ExecutionTarget.Docker;
        // Going through ExecutionTarget makes both ExecutionTarget and IsDocker notifications fire
        // from one assignment.
        set => ExecutionTarget = value ? ExecutionTarget.Docker : ExecutionTarget.Local;
    }

    public string? DockerImage
    {
        get => _dockerImage;
        set => this.RaiseAndSetIfChanged(ref _dockerImage, value);
    }

    /// <summary>
    /// The first step has no entry condition. ToRequest always writes Always for it, whatever
    /// condition is selected.
    /// </summary>
    public bool NeedsExitCode => !IsFirst
        && SelectedCondition.Kind is ScheduleConditionKind.ExitCodeEquals or ScheduleConditionKind.ExitCodeNotEquals;

    public bool NeedsText => !IsFirst
        && SelectedCondition.Kind is ScheduleConditionKind.OutputContains or ScheduleConditionKind.ErrorContains;

    public bool ShowCondition => !IsFirst;

    public SaveScheduleStepRequest ToRequest()
    {
        // A step without a script cannot be saved, so the caller gets this message instead of a
        // request.
        if (SelectedScript is null)
            throw new InvalidOperationException("Pick a script for every step.");

        // Blank label and Docker image become null, and non-blank ones are trimmed. The exit code
        // is sent only when NeedsExitCode is true and the text only when NeedsText is true. For
        // example, a first step left on ExitCodeEquals with code 3 saves as Always with no exit
        // code.
        return new SaveScheduleStepRequest
        {
            Id = Id,
            ScriptId = SelectedScript.Id,
            PinVersionNumber = PinVersion ? PinnedVersionNumber : null,
            Label = string.IsNullOrWhiteSpace(Label) ? null : Label.Trim(),
            Environment = new RunEnvironmentRequest
            {
                ExecutionTarget = ExecutionTarget,
                DockerImage = string.IsNullOrWhiteSpace(DockerImage) ? null : DockerImage.Trim(),
                ParameterSetName = ParameterSetName
            },
            EntryConditionKind = IsFirst ? ScheduleConditionKind.Always : SelectedCondition.Kind,
            EntryConditionExitCode = NeedsExitCode ? ExitCode : null,
            EntryConditionText = NeedsText ? ConditionText!.Trim() : null
        };
    }

    private async Task ReloadParameterSetsAsync(Guid? scriptId, string? preferredName = null)
    {
        // Take the version before any await so the stale check below compares against this call's
        // own number.
        var version = ++_loadVersion;
        ParameterSets.Clear();
        ParameterSets.Add(ScheduleParameterSetOption.None);
        // The selection is cleared before loading, so the list never shows a set that belongs to
        // the previous script while the new sets are pending.
        SelectedParameterSet = ScheduleParameterSetOption.None;

        if (scriptId is not { } id)
            return;

        IReadOnlyList<ScriptParameterSet> sets;
        try
        {
            sets = await _loadParameterSets(id);
        }
        catch
        {
            // A failed load leaves only None in the list and None selected.
            return;
        }

        // A newer reload has started since this one, so its results belong to an older script and
        // are dropped.
        if (version != _loadVersion)
            return;

        // Sets are listed in name order after None.
        foreach (var s in sets.OrderBy(item => item.Name))
            ParameterSets.Add(new ScheduleParameterSetOption(s.Id, s.Name));

        if (!string.IsNullOrWhiteSpace(preferredName))
        {
            // The saved name is matched case-insensitively, so a saved "Prod" selects a set named
            // "prod". With no match the selection stays None.
            SelectedParameterSet = ParameterSets.FirstOrDefault(option =>
                !option.IsNone && string.Equals(option.Name, preferredName, StringComparison.OrdinalIgnoreCase))
                ?? ScheduleParameterSetOption.None;
        }
    }
}
