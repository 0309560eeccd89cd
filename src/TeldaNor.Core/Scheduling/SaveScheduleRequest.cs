using TeldaNor.Core.Executions;

namespace TeldaNor.Core.Scheduling;

/// <summary>
/// What the schedule editor saves; a null Id creates a new schedule.
/// </summary>
public sealed class SaveScheduleRequest
{
  public Guid? Id { get; init; }
  public string Name { get; init; } = string.Empty;
  public string? Description { get; init; }
  public bool Enabled { get; init; } = true;
  public ScheduleTriggerKind TriggerKind { get; init; } = ScheduleTriggerKind.Interval;
  public int? IntervalMinutes { get; init; }
  public int? TimeOfDayMinutes { get; init; }
  public int? DaysOfWeekMask { get; init; }
  public string TimeZoneId { get; init; } = TimeZoneInfo.Local.Id;
  public DateTime? OnceAtUtc { get; init; }
  public IReadOnlyList<SaveScheduleStepRequest> Steps { get; init; } = [];
}

/// <summary>
/// One step of a saved schedule, in chain order. Environment carries the target, image and
/// parameter-set name; the set's values are looked up when the step runs.
/// </summary>
public sealed class SaveScheduleStepRequest
{
  public Guid? Id { get; init; }
  public Guid ScriptId { get; init; }
  public int? PinVersionNumber { get; init; }
  public string? Label { get; init; }
  public RunEnvironmentRequest Environment { get; init; } = new();
  public ScheduleConditionKind EntryConditionKind { get; init; } = ScheduleConditionKind.Always;
  public int? EntryConditionExitCode { get; init; }
  public string? EntryConditionText { get; init; }
}
