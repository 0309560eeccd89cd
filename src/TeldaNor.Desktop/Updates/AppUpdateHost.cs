using Microsoft.Extensions.Logging;
using TeldaNor.Core.Updates;

namespace TeldaNor.Desktop.Updates;

/// <summary>
/// Checks for updates in the background while the program runs: once at start when the last check
/// is older than a day, then every hour the same way. The shared service raises Changed, so the
/// About page shows what a background check found.
/// </summary>
public sealed class AppUpdateHost : IDisposable
{
    private static readonly TimeSpan MaxCheckAge = TimeSpan.FromDays(1);
    private static readonly TimeSpan PollInterval = TimeSpan.FromHours(1);

    private readonly IAppUpdateService _updates;
    private readonly ILogger<AppUpdateHost> _logger;
    private readonly CancellationTokenSource _stop = new();

    public AppUpdateHost(IAppUpdateService updates, ILogger<AppUpdateHost> logger)
    {
        _updates = updates;
        _logger = logger;
    }

    public void Start()
    {
        _ = RunAsync(_stop.Token);
    }

    public void Dispose()
    {
        // The source is not disposed: the loop may still be reading its token as it stops.
        _stop.Cancel();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _updates.LoadLastCheckAsync(cancellationToken);
            using var timer = new PeriodicTimer(PollInterval);
            do
            {
                if (!_updates.ShouldCheck(MaxCheckAge)) continue;

                try
                {
                    await _updates.CheckAsync(AppVersion.Current, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Offline or a broken manifest: the next tick tries again.
                    _logger.LogWarning(ex, "Background update check failed.");
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken));
        }
        catch (OperationCanceledException)
        {
            // Disposed on quit.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update checks stopped.");
        }
    }
}
