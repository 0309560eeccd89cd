using System.Collections.ObjectModel;
using System.Linq;
using TeldaNor.Core.Scheduling;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// One per-step entry inside a <see cref="ScheduleRunListItem"/> — which script ran, its result,
/// its exit code, the condition-outcome message and the captured output.
/// </summary>
public sealed class ScheduleStepRunItem
{
    public ScheduleStepRunItem(ScheduleStepRun step, string scriptName)
    {
        Order = step.Order;
        ScriptName = scriptName;
        Status = step.Status.ToString();
        // Only a present exit code is shown, so exit 0 reads "exit 0" rather than the dash.
        ExitDisplay = step.ExitCode is { } code ? $"exit {code}" : "—";
        ConditionMessage = step.ConditionMessage ?? string.Empty;
        OutputDisplay = step.OutputDisplay;
        // A message of only whitespace counts as none, so no empty condition line is rendered.
        HasConditionMessage = !string.IsNullOrWhiteSpace(ConditionMessage);
    }

    public int Order { get; }

    /// <summary>Friendly sequence number shown next to the script name ("Step 1", "Step 2", ...).</summary>
    public string StepLabel => $"Step {Order + 1} · {ScriptName}";

    public string ScriptName { get; }
    public string Status { get; }

    /// <summary>"exit 0" / "exit 1" / "—" when the step never produced an exit code.</summary>
    public string ExitDisplay { get; }

    /// <summary>The step's condition-outcome message, or empty when there is none.</summary>
    public string ConditionMessage { get; }
    public bool HasConditionMessage { get; }

    /// <summary>This step's captured output as supplied by the step run.</summary>
    public string OutputDisplay { get; }
}

/// <summary>
/// One entry in a schedule's run history — a <c>ScheduleRun</c> with its per-step breakdown
/// resolved to friendly script names.
/// </summary>
public sealed class ScheduleRunListItem : ReactiveObject
{
    private bool _isExpanded;

    public ScheduleRunListItem(ScheduleRun run, IReadOnlyDictionary<Guid, string> scriptNames)
    {
        Id = run.Id;
        Status = run.Status.ToString();
        // Any trigger other than Manual is shown as "Scheduled".
        Trigger = run.TriggeredBy == ScheduleRunTrigger.Manual ? "Manual" : "Scheduled";
        // Both the "g" format and the local-time conversion follow the machine's current culture
        // and zone, so this text is fixed when the item is built.
        WhenDisplay = run.StartedAt.ToLocalTime().ToString("g");
        Message = run.Message ?? string.Empty;
        // A run that has not finished yet has no duration to show.
        Duration = run.FinishedAt is { } finished ? (finished - run.StartedAt).ToString(@"h\:mm\:ss") : string.Empty;

        // Overview hints ("2/3 · 1 failed") fold in whatever steps were actually recorded; a
        // 0-step run still produces a row with just its outcome message.
        var total = run.StepRuns.Count;
        // Steps in other states (skipped, running and so on) count toward total but neither tally,
        // so 3 steps with 2 succeeded and 0 failed read "2/3 succeeded".
        var succeeded = run.StepRuns.Count(step => step.Status == Core.Enums.RunStatus.Succeeded);
        var failed = run.StepRuns.Count(step => step.Status == Core.Enums.RunStatus.Failed);
        StepSummary = total == 0
            ? $"{Trigger} · no steps recorded"
            : failed > 0
                ? $"{Trigger} · {succeeded}/{total} succeeded · {failed} failed"
                : $"{Trigger} · {succeeded}/{total} succeeded";

        // Step runs are sorted by Order here, so the breakdown is sequential whatever order the
        // run stores them in.
        foreach (var step in run.StepRuns.OrderBy(item => item.Order))
        {
            // A step whose script is absent from the lookup still gets a row, labelled "Missing
            // script", so the breakdown never drops a step.
            var name = scriptNames.TryGetValue(step.ScriptId, out var found) ? found : "Missing script";
            Steps.Add(new ScheduleStepRunItem(step, name));
        }
    }

    /// <summary>Per-step breakdown — see <see cref="ScheduleStepRunItem"/>.</summary>
    public ObservableCollection<ScheduleStepRunItem> Steps { get; } = new();

    public Guid Id { get; }
    public string Status { get; }
    public string Trigger { get; }
    public string WhenDisplay { get; }
    public string Message { get; }
    public string StepSummary { get; }
    public string Duration { get; }
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);
    /// <summary>
    /// Steps is filled only in the constructor, so this value is fixed even though no change is
    /// raised for it.
    /// </summary>
    public bool HasSteps => Steps.Count > 0;

    /// <summary>Whether the per-step breakdown is shown; toggled via <see cref="ToggleExpanded"/>.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
    }

    public void ToggleExpanded() => IsExpanded = !IsExpanded;
}

/// <summary>
/// One row in the schedules index — a friendly summary of one schedule, shaped from the core's
/// <see cref="ScheduleOverview"/>.
/// </summary>
public sealed class ScheduleListItem : ReactiveObject
{
    private bool _isRunning;

    public ScheduleListItem(ScheduleOverview overview)
    {
        Id = overview.Id;
        Name = overview.Name;
        Description = overview.Description ?? string.Empty;
        Enabled = overview.Enabled;
        StepCount = overview.StepCount;
        TriggerSummary = overview.TriggerSummary;
        NextRunDisplay = FormatWhen(overview.NextRunAtUtc);
        LastRunDisplay = FormatLast(overview.LastRunAtUtc, overview.LastRunStatus);
        // Set through the property, which also raises StatusChip for every later change.
        IsRunning = overview.IsRunning;
    }

    public Guid Id { get; }
    public string Name { get; }
    public string Description { get; }

    public bool Enabled { get; }

    /// <summary>Live run state of the schedule.</summary>
    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            this.RaiseAndSetIfChanged(ref _isRunning, value);
            this.RaisePropertyChanged(nameof(StatusChip));
        }
    }

    /// <summary>The status chip on the index row: running, enabled, or paused.</summary>
    public string StatusChip => IsRunning ? "Running" : (Enabled ? "Enabled" : "Paused");

    public int StepCount { get; }
    public string TriggerSummary { get; }
    public string NextRunDisplay { get; }
    public string LastRunDisplay { get; }

    /// <summary>The single secondary line under the row's name: trigger and step count folded together so the index stays scannable.</summary>
    public string Subtitle
    {
        get
        {
            // Zero steps reads "0 steps"; only exactly one uses the singular.
            var steps = StepCount == 1 ? "1 step" : $"{StepCount} steps";
            return $"{TriggerSummary} · {steps}";
        }
    }

    /// <summary>Next run, or "—" when there is none.</summary>
    private static string FormatWhen(DateTime? utc)
        => utc.HasValue ? utc.Value.ToLocalTime().ToString("g") : "—";

    /// <summary>"Never" for schedules that haven't run yet; otherwise the outcome + timestamp.</summary>
    private static string FormatLast(DateTime? utc, ScheduleRunStatus? status)
    {
        if (!utc.HasValue)
        {
            return "Never";
        }

        var when = utc.Value.ToLocalTime().ToString("g");
        // A run time with no status shows just the timestamp, without an outcome prefix.
        return status is { } outcome ? $"{outcome} · {when}" : when;
    }
}
