/*
 * Declares schedule management: listing overviews, saving, deleting, enabling and reading run
 * history. It also covers running on demand, ticking, recovering interrupted runs, and a Changed
 * event with a NotifyChanged method.
 */
using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;

namespace TeldaNor.Core.Scheduling;

public interface IScheduleService
{
    Task<IReadOnlyList<ScheduleOverview>> ListOverviewsAsync();

    Task<Schedule> GetAsync(Guid id);

    Task<Schedule> SaveAsync(SaveScheduleRequest request);

    Task DeleteAsync(Guid id);

    Task SetEnabledAsync(Guid id, bool enabled);

    /// <summary>
    /// limit caps how many runs come back and defaults to 20.
    /// </summary>
    Task<IReadOnlyList<ScheduleRun>> ListRunsAsync(Guid scheduleId, int limit = 20);

    /// <summary>Runs the schedule now.</summary>
    Task<ScheduleRun> RunNowAsync(Guid id, CancellationToken cancel = default);

    Task TickAsync(CancellationToken cancel = default);

    /// <summary>Recovers runs a previous process left unfinished.</summary>
    Task RecoverInterruptedRunsAsync();

    void NotifyChanged();

    event EventHandler? Changed;
}
