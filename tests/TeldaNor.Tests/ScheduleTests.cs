using TeldaNor.Core.Enums;
using TeldaNor.Core.Scheduling;
using TeldaNor.Core.Scripts;

namespace TeldaNor.Tests;

/// <summary>
/// Each test builds its own TestServices, so schedules, runs and scripts never carry over between
/// tests.
/// </summary>
public sealed class ScheduleTests
{
    [Fact]
    public async Task RunNowRunsBothStepsAndRecordsScheduledScriptRuns()
    {
        using var services = new TestServices();
        var (schedule, first, second) = await SaveTwoStepScheduleAsync(services);

        // RunNowAsync starts the run even though the hourly schedule is not due yet.
        var run = await services.Get<IScheduleService>().RunNowAsync(schedule.Id);

        Assert.Equal(ScheduleRunStatus.Succeeded, run.Status);
        var stored = Assert.Single(await services.Get<IScheduleService>().ListRunsAsync(schedule.Id));
        // The second step's PreviousSucceeded condition passed because the first step succeeded.
        Assert.Equal([RunStatus.Succeeded, RunStatus.Succeeded], stored.StepRuns.Select(step => step.Status));
        Assert.Contains("two", stored.StepRuns[1].Output);
        foreach (var script in new[] { first, second })
        {
            // Each step records exactly one script run, tagged as scheduled and carrying the
            // schedule's name from Request.
            var scriptRun = Assert.Single(await services.Get<IScriptService>().ListRunsAsync(script.Id));
            Assert.Equal(ScriptRunOrigin.Scheduled, scriptRun.Origin);
            Assert.Equal("Nightly", scriptRun.ScheduleName);
        }
    }

    [Fact]
    public async Task FailingFirstStepSkipsTheSecondAndStopsTheRun()
    {
        using var services = new TestServices();
        var (schedule, first, second) = await SaveTwoStepScheduleAsync(services);
        // Replacing the first script's content with "exit 3" makes its step fail with exit code 3.
        await services.Get<IScriptService>().UpdateAsync(new UpdateScriptRequest
        {
            Id = first.Id, Name = first.Name, ScriptType = ScriptType.Bash, Content = "exit 3"
        });

        var run = await services.Get<IScheduleService>().RunNowAsync(schedule.Id);

        // A failed step whose follower's condition then fails ends the run as Stopped, not
        // Succeeded.
        Assert.Equal(ScheduleRunStatus.Stopped, run.Status);
        var stored = Assert.Single(await services.Get<IScheduleService>().ListRunsAsync(schedule.Id));
        Assert.Equal(3, stored.StepRuns[0].ExitCode);
        // The skipped step is never started, so it keeps Pending with ConditionPassed false.
        Assert.Equal((false, RunStatus.Pending), (stored.StepRuns[1].ConditionPassed, stored.StepRuns[1].Status));
        // The second script gets no run record at all.
        Assert.Empty(await services.Get<IScriptService>().ListRunsAsync(second.Id));
    }

    [Fact]
    public async Task ReorderedStepsWithANewStepSaveAgain()
    {
        using var services = new TestServices();
        var (schedule, first, second) = await SaveTwoStepScheduleAsync(services);
        var steps = schedule.Steps;

        // Existing step ids are sent in swapped order, and a step with no Id is added; the same
        // script may appear in two steps.
        await services.Get<IScheduleService>().SaveAsync(Request(schedule.Id,
            new SaveScheduleStepRequest { Id = steps[1].Id, ScriptId = second.Id },
            new SaveScheduleStepRequest { Id = steps[0].Id, ScriptId = first.Id },
            new SaveScheduleStepRequest { ScriptId = first.Id }));

        var saved = await services.Get<IScheduleService>().GetAsync(schedule.Id);
        Assert.Equal([second.Id, first.Id, first.Id], saved!.Steps.Select(step => step.ScriptId));
        // Order is renumbered from 0 by position in the request, not kept from the earlier save.
        Assert.Equal([0, 1, 2], saved.Steps.Select(step => step.Order));
    }

    [Fact]
    public async Task TickRunsADueScheduleAndLeavesOneNotDue()
    {
        using var services = new TestServices();
        var (schedule, _, _) = await SaveTwoStepScheduleAsync(services);
        var schedules = services.Get<IScheduleService>();

        // A freshly saved hourly schedule is not due, so the first tick starts nothing.
        await schedules.TickAsync();
        Assert.Empty(await schedules.ListRunsAsync(schedule.Id));

        // One second in the past, so the next tick sees the schedule as due.
        var due = DateTime.UtcNow.AddSeconds(-1);
        await services.Get<IScheduleRepository>().UpdateTimingAsync(schedule.Id, due, null, null);
        await schedules.TickAsync();

        var run = Assert.Single(await schedules.ListRunsAsync(schedule.Id));
        Assert.Equal((ScheduleRunTrigger.Schedule, ScheduleRunStatus.Succeeded), (run.TriggeredBy, run.Status));
        // The next run is one interval after the time the run was due, not after its start.
        Assert.Equal(due.AddMinutes(60), (await schedules.GetAsync(schedule.Id)).NextRunAtUtc);
    }

    [Fact]
    public void DailyTimeInTheHourSkippedAtSpringForwardRunsAnHourLater()
    {
        // TimeOfDayMinutes counts from local midnight: 150 is 02:30, a time New York skips on this
        // date.
        var schedule = new Schedule
        {
            Enabled = true, TriggerKind = ScheduleTriggerKind.Daily, TimeOfDayMinutes = 150, TimeZoneId = "America/New_York"
        };

        // 01:00 on the day New York's clocks go from 02:00 to 03:00; 03:30 there is 07:30 UTC.
        var next = SchedulePlanner.ComputeNextRunUtc(schedule, new DateTime(2026, 3, 8, 6, 0, 0, DateTimeKind.Utc));

        // Same day at 03:30 local, not the next day's 02:30.
        Assert.Equal(new DateTime(2026, 3, 8, 7, 30, 0, DateTimeKind.Utc), next);
    }

    [Fact]
    public async Task PausingClearsTheNextRun()
    {
        using var services = new TestServices();
        var (schedule, _, _) = await SaveTwoStepScheduleAsync(services);

        // Pausing drops NextRunAtUtc, so a tick cannot start a paused schedule.
        await services.Get<IScheduleService>().SetEnabledAsync(schedule.Id, false);

        var paused = await services.Get<IScheduleService>().GetAsync(schedule.Id);
        Assert.Equal((false, null), (paused!.Enabled, paused.NextRunAtUtc));
    }

    [Fact]
    public async Task RecoverFailsARunLeftUnfinished()
    {
        using var services = new TestServices();
        var (schedule, _, _) = await SaveTwoStepScheduleAsync(services);
        // Written through the repository in Running state, as a process stopped mid-run would
        // leave it.
        await services.Get<IScheduleRepository>().AddRunAsync(new ScheduleRun
        {
            Id = Guid.NewGuid(), ScheduleId = schedule.Id, Status = ScheduleRunStatus.Running, StartedAt = DateTime.UtcNow
        });

        // Recovery marks the run Failed rather than resuming it, so still only one run exists.
        await services.Get<IScheduleService>().RecoverInterruptedRunsAsync();

        var run = Assert.Single(await services.Get<IScheduleService>().ListRunsAsync(schedule.Id));
        Assert.Equal(ScheduleRunStatus.Failed, run.Status);
    }

    /// <summary>
    /// Two bash scripts chained so that the second runs only if the first succeeded, on an hourly
    /// interval (not due right after saving).
    /// </summary>
    private static async Task<(Schedule Schedule, Script First, Script Second)> SaveTwoStepScheduleAsync(TestServices services)
    {
        var scripts = services.Get<IScriptService>();
        var first = await scripts.CreateAsync(new NewScriptRequest { Name = "first", ScriptType = ScriptType.Bash, Content = "echo one" });
        var second = await scripts.CreateAsync(new NewScriptRequest { Name = "second", ScriptType = ScriptType.Bash, Content = "echo two" });
        // A null id creates a new schedule; the first step has no entry condition.
        var schedule = await services.Get<IScheduleService>().SaveAsync(Request(null,
            new SaveScheduleStepRequest { ScriptId = first.Id },
            new SaveScheduleStepRequest { ScriptId = second.Id, EntryConditionKind = ScheduleConditionKind.PreviousSucceeded }));
        return (schedule, first, second);
    }

    /// <summary>
    /// Every schedule here is named "Nightly" with a 60-minute interval, which the scheduled-run
    /// and next-run assertions rely on.
    /// </summary>
    private static SaveScheduleRequest Request(Guid? id, params SaveScheduleStepRequest[] steps) => new()
    {
        Id = id, Name = "Nightly", TriggerKind = ScheduleTriggerKind.Interval, IntervalMinutes = 60, Steps = steps
    };
}
