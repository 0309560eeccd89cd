namespace TeldaNor.Core.Scheduling;

public interface IScheduleRepository
{
    Task<IReadOnlyList<Schedule>> ListAsync();

    Task<Schedule?> GetByIdAsync(Guid id, bool includeRuns = false);

    /// <summary>Schedules that are due at <paramref name="utcNow"/>.</summary>
    Task<IReadOnlyList<Schedule>> ListDueAsync(DateTime utcNow);

    Task<Schedule> UpsertAsync(Schedule schedule);

    Task DeleteAsync(Guid id);

    /// <summary>
    /// Null arguments may clear or leave the stored values, depending on the implementation.
    /// </summary>
    Task UpdateTimingAsync(Guid id, DateTime? nextRunAtUtc, DateTime? lastRunAtUtc, ScheduleRunStatus? lastRunStatus);

    /// <summary>
    /// Passing the next run time together lets the enabled state and timing change in one step.
    /// </summary>
    Task SetEnabledAsync(Guid id, bool enabled, DateTime? nextRunAtUtc);

    /// <summary>Records a new run.</summary>
    Task<ScheduleRun> AddRunAsync(ScheduleRun run);

    Task UpdateRunAsync(ScheduleRun run);

    /// <summary>
    /// Returns at most limit runs, 20 by default.
    /// </summary>
    Task<IReadOnlyList<ScheduleRun>> ListRunsAsync(Guid scheduleId, int limit = 20);

    /// <summary>
    /// Lets the scheduler skip a tick while an earlier run of the same schedule is still going.
    /// </summary>
    Task<bool> HasActiveRunAsync(Guid scheduleId);

    /// <summary>
    /// Fails runs left unfinished, except those belonging to a schedule id in
    /// <paramref name="activeScheduleIds"/>. Returns the number updated.
    /// </summary>
    Task<int> FailOrphanedRunsAsync(IReadOnlyCollection<Guid> activeScheduleIds);
}
