using System.Collections.Concurrent;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Scheduling;
using TeldaNor.Core.Scripts;

namespace TeldaNor.Services.Scheduling;

/// <summary>
/// Saves schedules and runs their step chains. It is a singleton so that the runs started in this
/// process are known to every caller; the repository and script service it holds open a database
/// context per call, so holding them for the app's lifetime is safe.
/// </summary>
public sealed class ScheduleService : IScheduleService
{
    private readonly IScheduleRepository _repository;
    private readonly IScriptService _scripts;

    /// <summary>
    /// Runs executing in this process, by run id, with their schedule id. The table alone cannot
    /// tell a live run from one a crashed process left behind.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Guid> _running = new();

    public ScheduleService(IScheduleRepository repository, IScriptService scripts)
    {
        _repository = repository;
        _scripts = scripts;
    }

    public event EventHandler? Changed;

    public async Task<IReadOnlyList<ScheduleOverview>> ListOverviewsAsync()
    {
        var schedules = await _repository.ListAsync();
        return schedules.Select(schedule => new ScheduleOverview(
            schedule.Id,
            schedule.Name,
            schedule.Description ?? string.Empty,
            schedule.Enabled,
            schedule.TriggerKind,
            schedule.Steps.Count,
            schedule.NextRunAtUtc,
            schedule.LastRunAtUtc,
            schedule.LastRunStatus,
            SchedulePlanner.Summarize(schedule),
            IsRunning(schedule.Id))).ToList();
    }

    public Task<Schedule> GetAsync(Guid id) => _repository.GetByIdAsync(id)!;

    /// <summary>
    /// Checks what the planner needs to compute a next run, keeps the stored run history fields,
    /// and saves the steps in the given order with the first step forced to Always.
    /// </summary>
    public async Task<Schedule> SaveAsync(SaveScheduleRequest request)
    {
        Validate(request);

        var existing = request.Id is { } id
            ? await _repository.GetByIdAsync(id) ?? throw new InvalidOperationException("Schedule not found.")
            : null;
        var now = DateTime.UtcNow;
        var schedule = new Schedule
        {
            Id = existing?.Id ?? Guid.NewGuid(),
            Name = request.Name.Trim(),
            Description = request.Description,
            Enabled = request.Enabled,
            TriggerKind = request.TriggerKind,
            IntervalMinutes = request.IntervalMinutes,
            TimeOfDayMinutes = request.TimeOfDayMinutes,
            DaysOfWeekMask = request.DaysOfWeekMask,
            TimeZoneId = request.TimeZoneId,
            OnceAtUtc = request.OnceAtUtc,
            LastRunAtUtc = existing?.LastRunAtUtc,
            LastRunStatus = existing?.LastRunStatus,
            CreatedAt = existing?.CreatedAt ?? now,
            UpdatedAt = now,
            Steps = request.Steps.Select((step, index) => new ScheduleStep
            {
                Order = index,
                ScriptId = step.ScriptId,
                PinVersionNumber = step.PinVersionNumber,
                Label = step.Label,
                EnvironmentJson = ScheduleEnvironment.Serialize(step.Environment),
                EntryConditionKind = index == 0 ? ScheduleConditionKind.Always : step.EntryConditionKind,
                EntryConditionExitCode = index == 0 ? null : step.EntryConditionExitCode,
                EntryConditionText = index == 0 ? null : step.EntryConditionText
            }).ToList()
        };
        schedule.NextRunAtUtc = SchedulePlanner.ComputeNextRunUtc(schedule, now);

        var saved = await _repository.UpsertAsync(schedule);
        NotifyChanged();
        return saved;
    }

    public async Task DeleteAsync(Guid id)
    {
        await _repository.DeleteAsync(id);
        NotifyChanged();
    }

    /// <summary>
    /// Resuming computes a fresh next run from now; pausing clears it, so a paused schedule is
    /// never due.
    /// </summary>
    public async Task SetEnabledAsync(Guid id, bool enabled)
    {
        var schedule = await _repository.GetByIdAsync(id);
        if (schedule is null)
        {
            return;
        }

        schedule.Enabled = enabled;
        var next = enabled ? SchedulePlanner.ComputeNextRunUtc(schedule, DateTime.UtcNow) : null;
        await _repository.SetEnabledAsync(id, enabled, next);
        NotifyChanged();
    }

    public Task<IReadOnlyList<ScheduleRun>> ListRunsAsync(Guid scheduleId, int limit = 20)
        => _repository.ListRunsAsync(scheduleId, limit);

    public async Task<ScheduleRun> RunNowAsync(Guid id, CancellationToken cancel = default)
    {
        var schedule = await _repository.GetByIdAsync(id)
                       ?? throw new InvalidOperationException("Schedule not found.");
        return await RunAsync(schedule, ScheduleRunTrigger.Manual, cancel);
    }

    /// <summary>
    /// Runs every due schedule side by side and waits for them, skipping a schedule whose earlier
    /// run is still going here or in another process.
    /// </summary>
    public async Task TickAsync(CancellationToken cancel = default)
    {
        var due = await _repository.ListDueAsync(DateTime.UtcNow);
        var runs = new List<Task>();
        foreach (var schedule in due)
        {
            if (cancel.IsCancellationRequested)
            {
                break;
            }

            if (IsRunning(schedule.Id) || await _repository.HasActiveRunAsync(schedule.Id))
            {
                continue;
            }

            runs.Add(RunAsync(schedule, ScheduleRunTrigger.Schedule, cancel));
        }

        await Task.WhenAll(runs);
    }

    /// <summary>
    /// Fails the runs a previous process left Running or Pending; runs of this process are kept.
    /// </summary>
    public async Task RecoverInterruptedRunsAsync()
    {
        var failed = await _repository.FailOrphanedRunsAsync(_running.Values.Distinct().ToList());
        if (failed > 0)
        {
            NotifyChanged();
        }
    }

    public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    private bool IsRunning(Guid scheduleId) => _running.Values.Contains(scheduleId);

    /// <summary>
    /// The messages are the ones the editor shows as its status line when a save fails.
    /// </summary>
    private static void Validate(SaveScheduleRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new InvalidOperationException("Enter a name for the schedule.");
        if (request.Steps.Count == 0)
            throw new InvalidOperationException("Add at least one step.");
        if (request.Steps.Any(step => step.ScriptId == Guid.Empty))
            throw new InvalidOperationException("Pick a script for every step.");

        switch (request.TriggerKind)
        {
            case ScheduleTriggerKind.Interval when request.IntervalMinutes is not >= 1:
                throw new InvalidOperationException("The interval must be at least 1 minute.");
            case ScheduleTriggerKind.Daily or ScheduleTriggerKind.Weekly when request.TimeOfDayMinutes is not (>= 0 and < 1440):
                throw new InvalidOperationException("Pick a time of day.");
            case ScheduleTriggerKind.Weekly when request.DaysOfWeekMask is null or 0:
                throw new InvalidOperationException("Pick at least one day.");
            case ScheduleTriggerKind.Once when request.OnceAtUtc is null:
                throw new InvalidOperationException("Pick when the schedule runs.");
        }
    }

    /// <summary>
    /// Runs the steps in order. Each step's entry condition is judged against the step before it;
    /// a condition that fails stops the run, and the steps after it are recorded as not reached,
    /// so every step has a step run.
    /// </summary>
    private async Task<ScheduleRun> RunAsync(Schedule schedule, ScheduleRunTrigger trigger, CancellationToken cancel)
    {
        var run = new ScheduleRun
        {
            Id = Guid.NewGuid(),
            ScheduleId = schedule.Id,
            TriggeredBy = trigger,
            Status = ScheduleRunStatus.Running,
            StartedAt = DateTime.UtcNow
        };
        _running[run.Id] = schedule.Id;
        try
        {
            await _repository.AddRunAsync(run);
            NotifyChanged();

            try
            {
                await RunStepsAsync(schedule, run, cancel);
            }
            catch (Exception ex)
            {
                run.Status = ScheduleRunStatus.Failed;
                run.Message = ex.Message;
            }

            run.FinishedAt = DateTime.UtcNow;
            await _repository.UpdateRunAsync(run);

            // The schedule is read again because it may have been paused or edited while it ran.
            // A run the scheduler started counts its next run from the time it was due, so the
            // check's beat does not push it back; a Run now counts from its start.
            var current = await _repository.GetByIdAsync(schedule.Id);
            if (current is not null)
            {
                current.LastRunAtUtc = trigger == ScheduleRunTrigger.Schedule
                    ? schedule.NextRunAtUtc ?? run.StartedAt
                    : run.StartedAt;
                var next = SchedulePlanner.ComputeNextRunUtc(current, DateTime.UtcNow);
                await _repository.UpdateTimingAsync(schedule.Id, next, run.StartedAt, run.Status);
            }
        }
        finally
        {
            _running.TryRemove(run.Id, out _);
        }

        NotifyChanged();
        return run;
    }

    private async Task RunStepsAsync(Schedule schedule, ScheduleRun run, CancellationToken cancel)
    {
        ScriptRunResult? previousResult = null;
        RunStatus? previousStatus = null;
        foreach (var step in schedule.Steps.OrderBy(item => item.Order))
        {
            var stepRun = new ScheduleStepRun
            {
                Id = Guid.NewGuid(),
                ScheduleRunId = run.Id,
                ScheduleStepId = step.Id,
                Order = step.Order,
                ScriptId = step.ScriptId,
                Status = RunStatus.Pending
            };
            run.StepRuns.Add(stepRun);

            if (run.Status == ScheduleRunStatus.Running && cancel.IsCancellationRequested)
            {
                run.Status = ScheduleRunStatus.Cancelled;
                run.Message = "Cancelled";
            }

            if (run.Status != ScheduleRunStatus.Running)
            {
                stepRun.ConditionMessage = "Not reached";
                continue;
            }

            var (shouldRun, reason) = ScheduleConditionEvaluator.Evaluate(step, previousResult, previousStatus);
            stepRun.ConditionPassed = shouldRun;
            stepRun.ConditionMessage = reason;
            if (!shouldRun)
            {
                run.Status = ScheduleRunStatus.Stopped;
                run.Message = $"Stopped at step {step.Order + 1}: {reason}";
                continue;
            }

            previousResult = await RunStepAsync(schedule, step, stepRun, cancel);
            previousStatus = stepRun.Status;
            if (stepRun.Status == RunStatus.Cancelled)
            {
                run.Status = ScheduleRunStatus.Cancelled;
                run.Message = "Cancelled";
            }
        }

        if (run.Status == ScheduleRunStatus.Running)
        {
            var failed = run.StepRuns.FirstOrDefault(item => item.Status == RunStatus.Failed);
            run.Status = failed is null ? ScheduleRunStatus.Succeeded : ScheduleRunStatus.Failed;
            run.Message = failed is null ? "All steps succeeded" : $"Step {failed.Order + 1} failed";
        }
    }

    /// <summary>
    /// Runs one step through the script service, so it lands in the script's own history as a
    /// scheduled run. A step that cannot start fails with the reason as its error and returns no
    /// result.
    /// </summary>
    private async Task<ScriptRunResult?> RunStepAsync(Schedule schedule, ScheduleStep step, ScheduleStepRun stepRun, CancellationToken cancel)
    {
        stepRun.StartedAt = DateTime.UtcNow;
        try
        {
            var script = await _scripts.GetByIdAsync(step.ScriptId)
                         ?? throw new InvalidOperationException("Script not found.");
            var versionNumber = step.PinVersionNumber ?? script.CurrentVersion?.VersionNumber
                                ?? throw new InvalidOperationException("The script has no current version.");
            var environment = await ResolveEnvironmentAsync(script.Id, step.EnvironmentJson);

            var result = await _scripts.RunAsync(
                script,
                versionNumber,
                environment.ExecutionTarget,
                environment,
                cancel,
                null,
                ScriptRunOrigin.Scheduled,
                schedule.Name);

            stepRun.ScriptRunId = result.ScriptRunId;
            stepRun.Status = Scripts.ScriptService.StatusFrom(result);
            stepRun.ExitCode = result.ExitCode;
            stepRun.Output = result.Output;
            stepRun.Error = result.Error;
            return result;
        }
        catch (Exception ex)
        {
            stepRun.Status = RunStatus.Failed;
            stepRun.Error = ex.Message;
            return null;
        }
        finally
        {
            stepRun.FinishedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// The editor saves only the parameter set's name, so its values are looked up when the step
    /// runs; a set deleted since then fails the step rather than run with other values.
    /// </summary>
    private async Task<RunEnvironmentRequest> ResolveEnvironmentAsync(Guid scriptId, string? environmentJson)
    {
        var environment = ScheduleEnvironment.Deserialize(environmentJson);
        if (string.IsNullOrWhiteSpace(environment.ParameterSetName))
        {
            return environment;
        }

        var set = (await _scripts.ListParameterSetsAsync(scriptId))
                  .FirstOrDefault(item => string.Equals(item.Name, environment.ParameterSetName, StringComparison.OrdinalIgnoreCase))
                  ?? throw new InvalidOperationException($"Parameter set “{environment.ParameterSetName}” was not found.");

        return new RunEnvironmentRequest
        {
            ExecutionTarget = environment.ExecutionTarget,
            CredentialIds = environment.CredentialIds,
            ExtraVariables = environment.ExtraVariables,
            Parameters = set.Values,
            ParameterSetName = set.Name,
            DockerImage = environment.DockerImage
        };
    }
}
