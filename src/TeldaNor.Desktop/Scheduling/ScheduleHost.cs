using Microsoft.Extensions.Logging;
using TeldaNor.Core.Scheduling;

namespace TeldaNor.Desktop.Scheduling;

/// <summary>
/// Runs schedules in the background while the program runs: it first fails the runs an earlier
/// process left unfinished, then starts the due schedules on every tick until it is stopped.
/// </summary>
public sealed class ScheduleHost
{
    /// <summary>
    /// Schedules are set to the minute, so a half-minute tick starts each one within its minute.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(30);

    private readonly IScheduleService _schedules;
    private readonly ILogger<ScheduleHost> _logger;
    private readonly CancellationTokenSource _stop = new();
    private Task _loop = Task.CompletedTask;

    public ScheduleHost(IScheduleService schedules, ILogger<ScheduleHost> logger)
    {
        _schedules = schedules;
        _logger = logger;
    }

    public void Start()
    {
        // The loop runs on the thread pool, so it never waits for the UI thread that StopAsync
        // blocks on quit.
        _loop = Task.Run(() => RunAsync(_stop.Token));
    }

    /// <summary>
    /// Cancels the loop, and with it the runs a tick started, and waits until it has ended.
    /// </summary>
    public async Task StopAsync()
    {
        _stop.Cancel();
        await _loop.ConfigureAwait(false);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _schedules.RecoverInterruptedRunsAsync();
            using var timer = new PeriodicTimer(TickInterval);
            do
            {
                try
                {
                    await _schedules.TickAsync(cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One failed tick must not stop the scheduler; the next tick tries again.
                    _logger.LogWarning(ex, "Schedule tick failed.");
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken));
        }
        catch (OperationCanceledException)
        {
            // Stopped on quit.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Schedules stopped.");
        }
    }
}
