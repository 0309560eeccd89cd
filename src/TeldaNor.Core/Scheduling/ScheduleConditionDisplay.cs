namespace TeldaNor.Core.Scheduling;

/// <summary>
/// Presentation helpers for schedule step conditions — kept in Core (like
/// <see cref="ScheduleDaysOfWeek"/>) so UI and tests share one source of truth.
/// </summary>
public static class ScheduleConditionDisplay
{
  /// <summary>Short label for a <see cref="ScheduleConditionKind"/> (used by the condition picker).</summary>
  public static string Label(ScheduleConditionKind kind) => kind switch
  {
    ScheduleConditionKind.Always => "Always",
    ScheduleConditionKind.PreviousSucceeded => "Previous succeeded",
    ScheduleConditionKind.PreviousFailed => "Previous failed",
    ScheduleConditionKind.ExitCodeEquals => "Exit code equals",
    ScheduleConditionKind.ExitCodeNotEquals => "Exit code not equals",
    ScheduleConditionKind.OutputContains => "Output contains",
    ScheduleConditionKind.ErrorContains => "Error contains",
    _ => kind.ToString()
  };

  /// <summary>Short label shown on sequence step cards (e.g. "if previous fails").</summary>
  public static string Summarize(ScheduleStep step) => step.EntryConditionKind switch
  {
    ScheduleConditionKind.Always => "Always",
    ScheduleConditionKind.PreviousSucceeded => "If previous succeeded",
    ScheduleConditionKind.PreviousFailed => "If previous failed",
    ScheduleConditionKind.ExitCodeEquals =>
      $"If exit = {step.EntryConditionExitCode ?? 0}",
    ScheduleConditionKind.ExitCodeNotEquals =>
      $"If exit ≠ {step.EntryConditionExitCode ?? 0}",
    ScheduleConditionKind.OutputContains => $"If output contains “{step.EntryConditionText}”",
    ScheduleConditionKind.ErrorContains => $"If error contains “{step.EntryConditionText}”",
    _ => Label(step.EntryConditionKind)
  };
}
