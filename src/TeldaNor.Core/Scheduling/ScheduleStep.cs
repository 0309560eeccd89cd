namespace TeldaNor.Core.Scheduling;

/// <summary>
/// One script in a schedule's chain. Order is 0-based and unique per schedule; the entry
/// condition is judged against the step before it, so the first step always runs.
/// </summary>
public class ScheduleStep
{
  public Guid Id { get; set; }

  public Guid ScheduleId { get; set; }
  public Schedule Schedule { get; set; } = null!;

  public int Order { get; set; }

  /// <summary>A plain column, not a foreign key: a deleted script shows as "Missing script".</summary>
  public Guid ScriptId { get; set; }

  /// <summary>Null runs the script's current version.</summary>
  public int? PinVersionNumber { get; set; }

  public string? Label { get; set; }

  /// <summary>Run environment as written by <see cref="ScheduleEnvironment.Serialize"/>.</summary>
  public string? EnvironmentJson { get; set; }

  public ScheduleConditionKind EntryConditionKind { get; set; } = ScheduleConditionKind.Always;
  public int? EntryConditionExitCode { get; set; }
  public string? EntryConditionText { get; set; }
}
