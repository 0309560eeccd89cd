/*
 * Declares update handling: it keeps the last found update and check time, raises Changed, and
 * decides by age whether a check is due. It downloads an update with progress, returning a string
 * that LaunchInstaller takes as a local path.
 */
namespace TeldaNor.Core.Updates;

public interface IAppUpdateService
{
    AvailableUpdate? AvailableUpdate { get; }

    DateTime? LastCheckUtc { get; }

    event EventHandler? Changed;

    bool ShouldCheck(TimeSpan maxAge);

    Task LoadLastCheckAsync(CancellationToken cancellationToken = default);

    Task<AppUpdateCheckResult> CheckAsync(string currentVersion, CancellationToken cancellationToken = default);

    Task<string> DownloadAsync(AvailableUpdate update, IProgress<double>? progress = null, CancellationToken cancellationToken = default);

    void LaunchInstaller(string localPath);
}
