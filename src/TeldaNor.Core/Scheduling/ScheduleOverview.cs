namespace TeldaNor.Core.Scheduling;

/// <summary>
/// Table-ready snapshot of a schedule: identity, next-run time and last-run outcome.
/// </summary>
public sealed record ScheduleOverview(
    Guid Id,
    string Name,
    string Description,
    bool Enabled,
    ScheduleTriggerKind TriggerKind,
    int StepCount,
    DateTime? NextRunAtUtc,
    DateTime? LastRunAtUtc,
    ScheduleRunStatus? LastRunStatus,
    string TriggerSummary,
    bool IsRunning);
