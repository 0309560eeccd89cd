/*
 * Enums for schedule conditions, run states, what started a run, and trigger kinds. Each starts at
 * one, so zero matches no member.
 */
namespace TeldaNor.Core.Scheduling;

public enum ScheduleConditionKind
{
    Always            = 1,
    PreviousSucceeded = 2,
    PreviousFailed    = 3,
    ExitCodeEquals    = 4,
    ExitCodeNotEquals = 5,
    OutputContains    = 6,
    ErrorContains     = 7,
}

public enum ScheduleRunStatus
{
    Pending   = 1,
    Running   = 2,
    Succeeded = 3,
    Failed    = 4,
    Cancelled = 5,
    /// <summary>
    /// Value 6 is Stopped here but TimedOut in RunStatus, so the two enums do not map by number.
    /// </summary>
    Stopped   = 6,
}

public enum ScheduleRunTrigger
{
    Schedule = 1,
    Manual   = 2,
}

public enum ScheduleTriggerKind
{
    Interval = 1,
    Daily    = 2,
    Weekly   = 3,
    Once     = 4,
}
