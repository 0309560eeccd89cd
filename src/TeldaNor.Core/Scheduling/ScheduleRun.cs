using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;

namespace TeldaNor.Core.Scheduling;

/// <summary>
/// One execution of a schedule, with a step run for every step it reached or skipped.
/// </summary>
public class ScheduleRun
{
  public Guid Id { get; set; }

  public Guid ScheduleId { get; set; }
  public Schedule Schedule { get; set; } = null!;

  public ScheduleRunTrigger TriggeredBy { get; set; }

  public ScheduleRunStatus Status { get; set; } = ScheduleRunStatus.Pending;

  public DateTime StartedAt { get; set; }
  public DateTime? FinishedAt { get; set; }

  public string? Message { get; set; }

  public List<ScheduleStepRun> StepRuns { get; set; } = [];
}

/// <summary>
/// The outcome of one step inside a schedule run; ScriptRunId links to the script's own history.
/// </summary>
public class ScheduleStepRun
{
  public Guid Id { get; set; }

  public Guid ScheduleRunId { get; set; }
  public ScheduleRun ScheduleRun { get; set; } = null!;

  public Guid? ScheduleStepId { get; set; }
  public int Order { get; set; }
  public Guid ScriptId { get; set; }
  public Guid? ScriptRunId { get; set; }

  public RunStatus Status { get; set; } = RunStatus.Pending;

  public bool? ConditionPassed { get; set; }
  public string? ConditionMessage { get; set; }

  public DateTime? StartedAt { get; set; }
  public DateTime? FinishedAt { get; set; }

  public int? ExitCode { get; set; }
  public string? Output { get; set; }
  public string? Error { get; set; }

  /// <summary>Output and error as a script run shows them.</summary>
  public string OutputDisplay => new ScriptRunResult { Output = Output, Error = Error }.FormatForDisplay();
}
