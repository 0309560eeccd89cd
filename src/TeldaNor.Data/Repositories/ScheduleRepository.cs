/*
 * Stores schedules, their ordered steps and their run history through Entity Framework Core,
 * opening a fresh context from the factory in every public method, so no tracked state carries
 * over between calls. Read methods load rows without tracking, pull whole tables into memory, and
 * then filter, sort and trim with LINQ to Objects, returning steps and step runs sorted by Order.
 * Write methods load a tracked entity through the two private finders, copy fields onto it and
 * save. UpsertAsync re-reads its result through GetByIdAsync. Run rows are written by AddRunAsync
 * and UpdateRunAsync, and FailOrphanedRunsAsync later closes runs left unfinished.
 */
using TeldaNor.Core.Scheduling;
using Microsoft.EntityFrameworkCore;

namespace TeldaNor.Data.Repositories;

public sealed class ScheduleRepository(IDbContextFactory<TeldaNorDbContext> contextFactory) : IScheduleRepository
{
    /// <summary>
    /// Loads every schedule with its steps, sorts each step list by Order, then returns the
    /// schedules sorted by Name.
    /// </summary>
    public async Task<IReadOnlyList<Schedule>> ListAsync()
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var items = await context.Schedules.AsNoTracking().Include(schedule => schedule.Steps).ToListAsync();
        foreach (var item in items)
        {
            // The context is disposed on return, so this reordered list only shapes the result and
            // is never written back.
            item.Steps = item.Steps.OrderBy(step => step.Order).ToList();
        }

        return items.OrderBy(schedule => schedule.Name).ToList();
    }

    /// <summary>
    /// Reads all schedules, and with includeRuns every run and step run too, before matching id in
    /// memory. It returns null when no schedule matches.
    /// </summary>
    public async Task<Schedule?> GetByIdAsync(Guid id, bool includeRuns = false)
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        IQueryable<Schedule> query = context.Schedules.AsNoTracking().Include(schedule => schedule.Steps);
        if (includeRuns)
        {
            query = query.Include(schedule => schedule.Runs).ThenInclude(run => run.StepRuns);
        }

        var items = await query.ToListAsync();
        var schedule = items.FirstOrDefault(item => item.Id == id);
        if (schedule is null)
        {
            return null;
        }

        schedule.Steps = schedule.Steps.OrderBy(step => step.Order).ToList();
        if (includeRuns)
        {
            // Only the 20 newest runs by StartedAt are kept, and each has its step runs sorted by
            // Order.
            schedule.Runs = schedule.Runs.OrderByDescending(run => run.StartedAt).Take(20).Select(run =>
            {
                run.StepRuns = run.StepRuns.OrderBy(step => step.Order).ToList();
                return run;
            }).ToList();
        }

        return schedule;
    }

    /// <summary>
    /// A schedule is due when it is enabled and has a NextRunAtUtc at or before utcNow. Schedules
    /// with a null NextRunAtUtc are dropped. Results come earliest-due first.
    /// </summary>
    public async Task<IReadOnlyList<Schedule>> ListDueAsync(DateTime utcNow)
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var items = await context.Schedules.AsNoTracking().Include(schedule => schedule.Steps).ToListAsync();
        foreach (var item in items)
        {
            item.Steps = item.Steps.OrderBy(step => step.Order).ToList();
        }

        return items
            .Where(schedule => schedule.Enabled)
            .Where(schedule => schedule.NextRunAtUtc is { } next && DateTime.SpecifyKind(next, DateTimeKind.Utc) <= utcNow)
            .OrderBy(schedule => schedule.NextRunAtUtc)
            .ToList();
    }

    /// <summary>
    /// Inserts the schedule when no row has its id. Otherwise it copies the editable fields onto
    /// the tracked row. LastRunAtUtc and LastRunStatus are not copied, so an edit leaves the values
    /// written by UpdateTimingAsync in place.
    /// </summary>
    public async Task<Schedule> UpsertAsync(Schedule schedule)
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var existing = await FindTrackedScheduleAsync(context, schedule.Id, includeSteps: true);
        if (existing is null)
        {
            context.Schedules.Add(schedule);
        }
        else
        {
            existing.Name = schedule.Name;
            existing.Description = schedule.Description;
            existing.Enabled = schedule.Enabled;
            existing.TriggerKind = schedule.TriggerKind;
            existing.IntervalMinutes = schedule.IntervalMinutes;
            existing.TimeOfDayMinutes = schedule.TimeOfDayMinutes;
            existing.DaysOfWeekMask = schedule.DaysOfWeekMask;
            existing.TimeZoneId = schedule.TimeZoneId;
            existing.OnceAtUtc = schedule.OnceAtUtc;
            existing.NextRunAtUtc = schedule.NextRunAtUtc;
            existing.UpdatedAt = schedule.UpdatedAt;
            // The step set is replaced whole rather than merged. Every old step row is deleted,
            // and the incoming steps are attached to the existing schedule's id.
            context.ScheduleSteps.RemoveRange(existing.Steps);
            existing.Steps = schedule.Steps.Select(step =>
            {
                step.ScheduleId = existing.Id;
                return step;
            }).ToList();
        }

        await context.SaveChangesAsync();
        // The re-read returns an untracked copy with steps in Order. The null-forgiving operator
        // relies on the row having just been saved.
        return (await GetByIdAsync(schedule.Id))!;
    }

    /// <summary>
    /// Steps, runs and their step runs are loaded so the context holds every dependent row when the
    /// schedule is removed. An unknown id does nothing.
    /// </summary>
    public async Task DeleteAsync(Guid id)
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var schedule = await FindTrackedScheduleAsync(context, id, includeSteps: true, includeRuns: true);
        if (schedule is not null)
        {
            context.Schedules.Remove(schedule);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// nextRunAtUtc is always written, so passing null clears the next run. The last-run fields
    /// change only when a value is supplied, so null keeps the previous ones. An unknown id is
    /// ignored.
    /// </summary>
    public async Task UpdateTimingAsync(Guid id, DateTime? nextRunAtUtc, DateTime? lastRunAtUtc, ScheduleRunStatus? lastRunStatus)
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var schedule = await FindTrackedScheduleAsync(context, id);
        if (schedule is null)
        {
            return;
        }

        schedule.NextRunAtUtc = nextRunAtUtc;
        if (lastRunAtUtc.HasValue)
        {
            schedule.LastRunAtUtc = lastRunAtUtc;
        }

        if (lastRunStatus.HasValue)
        {
            schedule.LastRunStatus = lastRunStatus;
        }

        schedule.UpdatedAt = DateTime.UtcNow;
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Sets Enabled and NextRunAtUtc together, so the caller decides the next time along with the
    /// switch. An unknown id is ignored.
    /// </summary>
    public async Task SetEnabledAsync(Guid id, bool enabled, DateTime? nextRunAtUtc)
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var schedule = await FindTrackedScheduleAsync(context, id);
        if (schedule is null)
        {
            return;
        }

        schedule.Enabled = enabled;
        schedule.NextRunAtUtc = nextRunAtUtc;
        schedule.UpdatedAt = DateTime.UtcNow;
        await context.SaveChangesAsync();
    }

    public async Task<ScheduleRun> AddRunAsync(ScheduleRun run)
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        context.ScheduleRuns.Add(run);
        await context.SaveChangesAsync();
        return run;
    }

    /// <summary>
    /// Acts as an upsert for runs. An unknown run is inserted with its step runs pointed at run.Id.
    /// A known run gets Status, FinishedAt and Message copied, and then its step runs are replaced.
    /// </summary>
    public async Task UpdateRunAsync(ScheduleRun run)
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var existing = await FindTrackedRunAsync(context, run.Id, includeStepRuns: true);
        if (existing is null)
        {
            foreach (var stepRun in run.StepRuns)
            {
                stepRun.ScheduleRunId = run.Id;
            }

            context.ScheduleRuns.Add(run);
            await context.SaveChangesAsync();
            return;
        }

        existing.Status = run.Status;
        existing.FinishedAt = run.FinishedAt;
        existing.Message = run.Message;

        if (existing.StepRuns.Count > 0)
        {
            // ToList takes a snapshot because Clear empties the same collection. The save in
            // between commits the deletions before new rows, which may carry the same Ids, are
            // added.
            context.ScheduleStepRuns.RemoveRange(existing.StepRuns.ToList());
            existing.StepRuns.Clear();
            await context.SaveChangesAsync();
        }

        foreach (var stepRun in run.StepRuns)
        {
            // Fresh instances are built instead of attaching the caller's objects, and each has
            // ScheduleRunId forced to the stored run's id.
            context.ScheduleStepRuns.Add(new ScheduleStepRun
            {
                Id = stepRun.Id,
                ScheduleRunId = existing.Id,
                ScheduleStepId = stepRun.ScheduleStepId,
                Order = stepRun.Order,
                ScriptId = stepRun.ScriptId,
                ScriptRunId = stepRun.ScriptRunId,
                Status = stepRun.Status,
                ConditionPassed = stepRun.ConditionPassed,
                ConditionMessage = stepRun.ConditionMessage,
                StartedAt = stepRun.StartedAt,
                FinishedAt = stepRun.FinishedAt,
                ExitCode = stepRun.ExitCode,
                Output = stepRun.Output,
                Error = stepRun.Error
            });
        }

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// A limit of zero or less falls back to 20. Every run of every schedule is loaded, then this
    /// schedule's newest runs are kept, each with step runs sorted by Order.
    /// </summary>
    public async Task<IReadOnlyList<ScheduleRun>> ListRunsAsync(Guid scheduleId, int limit = 20)
    {
        if (limit <= 0)
        {
            limit = 20;
        }

        await using var context = await contextFactory.CreateDbContextAsync();
        var runs = await context.ScheduleRuns.AsNoTracking().Include(run => run.StepRuns).ToListAsync();
        return runs
            .Where(run => run.ScheduleId == scheduleId)
            .OrderByDescending(run => run.StartedAt)
            .Take(limit)
            .Select(run =>
            {
                run.StepRuns = run.StepRuns.OrderBy(step => step.Order).ToList();
                return run;
            })
            .ToList();
    }

    public async Task<bool> HasActiveRunAsync(Guid scheduleId)
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        // Every run row is read and checked in memory.
        var runs = await context.ScheduleRuns.AsNoTracking().ToListAsync();
        // A Running or Pending run counts as active.
        return runs.Any(run => run.ScheduleId == scheduleId && (run.Status == ScheduleRunStatus.Running || run.Status == ScheduleRunStatus.Pending));
    }

    public async Task<int> FailOrphanedRunsAsync(IReadOnlyCollection<Guid> activeScheduleIds)
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        // Runs are loaded tracked, so the changes below are saved directly. For example, with
        // Running runs for schedules A and B and an active set of {A}, only B's run is failed and
        // 1 is returned.
        var runs = await context.ScheduleRuns.ToListAsync();
        var activeSet = activeScheduleIds.ToHashSet();
        var count = 0;
        foreach (var run in runs)
        {
            // Only Running or Pending runs whose schedule is absent from the active set are
            // failed; runs of schedules still executing are left alone, and an empty set fails
            // every unfinished run.
            if (run.Status is ScheduleRunStatus.Running or ScheduleRunStatus.Pending && !activeSet.Contains(run.ScheduleId))
            {
                run.Status = ScheduleRunStatus.Failed;
                // Each failed run takes its own reading of the clock.
                run.FinishedAt = DateTime.UtcNow;
                run.Message = "Interrupted before completion";
                count++;
            }
        }

        // The save is skipped when nothing changed, so a call with no orphans writes nothing.
        if (count > 0)
        {
            await context.SaveChangesAsync();
        }

        return count;
    }

    /// <summary>
    /// Tracked lookup for write paths. It loads every schedule, plus the requested navigations, and
    /// matches id in memory. The flags decide which child rows are tracked for callers that replace
    /// or delete them.
    /// </summary>
    private static async Task<Schedule?> FindTrackedScheduleAsync(TeldaNorDbContext context, Guid id, bool includeSteps = false, bool includeRuns = false)
    {
        IQueryable<Schedule> query = context.Schedules;
        if (includeSteps)
        {
            query = query.Include(schedule => schedule.Steps);
        }

        if (includeRuns)
        {
            query = query.Include(schedule => schedule.Runs).ThenInclude(run => run.StepRuns);
        }

        var items = await query.ToListAsync();
        return items.FirstOrDefault(schedule => schedule.Id == id);
    }

    /// <summary>
    /// Tracked lookup for runs. It loads every run, with step runs when asked, and matches id in
    /// memory.
    /// </summary>
    private static async Task<ScheduleRun?> FindTrackedRunAsync(TeldaNorDbContext context, Guid id, bool includeStepRuns = false)
    {
        IQueryable<ScheduleRun> query = context.ScheduleRuns;
        if (includeStepRuns)
        {
            query = query.Include(run => run.StepRuns);
        }

        var items = await query.ToListAsync();
        return items.FirstOrDefault(run => run.Id == id);
    }
}
