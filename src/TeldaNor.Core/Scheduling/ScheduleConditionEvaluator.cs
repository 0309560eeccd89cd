using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;

namespace TeldaNor.Core.Scheduling;

/// <summary>
/// Pure evaluation of a schedule step's <see cref="ScheduleStep.EntryConditionKind"/> against
/// the previous step's outcome. Kept in Core (no I/O) so it is trivially unit-tested.
/// </summary>
public static class ScheduleConditionEvaluator
{
  /// <summary>
  /// Evaluate <paramref name="step"/>'s entry condition.
  /// </summary>
  /// <param name="previousResult">The previous step's <see cref="ScriptRunResult"/> (exit code + output).</param>
  /// <param name="previousStatus">The previous step's <see cref="RunStatus"/> when no result is available.</param>
  /// <returns>
  /// <c>ShouldRun</c> — whether the step should execute; <c>Reason</c> — a human-readable
  /// explanation.
  /// </returns>
  public static (bool ShouldRun, string Reason) Evaluate(
    ScheduleStep step,
    ScriptRunResult? previousResult,
    RunStatus? previousStatus)
  {
    var kind = step.EntryConditionKind;

    if (kind == ScheduleConditionKind.Always)
      return (true, "Always");

    // Only Always can pass without any prior outcome, so the first step in a sequence effectively
    // needs Always.
    if (previousResult is null && previousStatus is null)
      return (false, "No previous step result");

    // Without a result, the exit code is synthesised from status: Succeeded gives 0, any other
    // status gives 1. So a Cancelled step matches "exit = 1".
    var exitCode = previousResult?.ExitCode
      ?? (previousStatus == RunStatus.Succeeded ? 0 : 1);

    var output = previousResult?.Output ?? string.Empty;
    var error = previousResult?.Error ?? string.Empty;

    // A supplied status takes precedence over the exit code: a run marked Failed that exited 0
    // still counts as not succeeded.
    var succeeded = previousStatus == RunStatus.Succeeded
      || (previousStatus is null && exitCode == 0);

    return kind switch
    {
      ScheduleConditionKind.PreviousSucceeded => succeeded
        ? (true, "Previous step succeeded")
: (false, "Previous step did not succeed"),

      ScheduleConditionKind.PreviousFailed => !succeeded
        ? (true, "Previous step failed")
        : (false, "Previous step succeeded"),

      ScheduleConditionKind.ExitCodeEquals => exitCode == (step.EntryConditionExitCode ?? 0)
        ? (true, $"Exit code equals {step.EntryConditionExitCode ?? 0}")
        : (false, $"Exit code was {exitCode}, expected {step.EntryConditionExitCode ?? 0}"),

      ScheduleConditionKind.ExitCodeNotEquals => exitCode != (step.EntryConditionExitCode ?? 0)
        ? (true, $"Exit code is not {step.EntryConditionExitCode ?? 0}")
        : (false, $"Exit code was {exitCode}"),

      ScheduleConditionKind.OutputContains =>
        Contains(output, step.EntryConditionText)
          ? (true, $"Output contains “{step.EntryConditionText}”")
          : (false, $"Output does not contain “{step.EntryConditionText}”"),

      ScheduleConditionKind.ErrorContains =>
        Contains(error, step.EntryConditionText)
          ? (true, $"Error contains “{step.EntryConditionText}”")
          : (false, $"Error does not contain “{step.EntryConditionText}”"),

      _ => (false, $"Unknown condition {kind}")
    };
  }

  private static bool Contains(string haystack, string? needle)
  {
    // An empty or null search text always matches, so an unset text condition behaves like Always
    // once a previous outcome exists.
    if (string.IsNullOrEmpty(needle)) return true;
    return haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
  }
}
