/*
 * Keeps the local Personal library and the cloud-backed team libraries in step with TeldaNor
 * Cloud. Syncs run in the background after catalog edits or session changes, or on demand through
 * SyncNowAsync. Start subscribes to session changes and the change hub, and each trigger calls
 * Schedule, which replaces any pending delayed run with a fresh one. Every run goes through
 * RunAsync: a one-slot semaphore lets only one round run at a time, and the round repeats while
 * the dirty flag was raised during it. A round uploads Personal and each cloud team, then
 * downloads and applies a snapshot. On the UI thread it then fixes the selected team and
 * broadcasts an import message.
 */
using TeldaNor.Core.Cloud;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Transfer;
using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.MessageBuses;
using TeldaNor.Desktop.Notifications;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Avalonia;
using System.Linq;

namespace TeldaNor.Desktop.Cloud;

/// <summary>Two-way sync of the user's Personal and team libraries with TeldaNor Cloud, debounced by 2s after changes.</summary>
public sealed class CloudCatalogSync : ICloudCatalogSync, IDisposable
{
    /// <summary>
    /// Wait between the last trigger and the background run; each new trigger inside this window
    /// restarts the wait.
    /// </summary>
    public static readonly TimeSpan Debounce = TimeSpan.FromSeconds(2);

    private readonly CloudSession _session;
    private readonly ITeldaNorCloudClient _cloud;
    private readonly IAppStateService _appState;
    private readonly ICatalogService _catalog;
    private readonly CatalogSession _catalogSession;
    private readonly CatalogChangeHub _catalogChanges;
    private readonly IToastService _toasts;
    private readonly ILogger<CloudCatalogSync> _logger;

    /// <summary>
    /// One-slot gate that lets only one round run at a time; OnCatalogChanged reads its count to
    /// tell whether a round is in progress.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled in Dispose; every debounce source is linked to it, so Dispose also stops pending
    /// delays.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Source for the one pending delayed run; swapped atomically so that scheduling a newer run
    /// cancels the older one.
    /// </summary>
    private CancellationTokenSource? _debounce;
    /// <summary>
    /// 0 or 1, switched by Interlocked so that only the first Start call wires up the handlers.
    /// </summary>
    private int _started;
    /// <summary>
    /// Set to 1 when an edit arrives that no finished round has uploaded yet; each round clears it
    /// before it starts.
    /// </summary>
    private int _dirty;
    private IDisposable? _sessionSubscription;

    public CloudCatalogSync(
        CloudSession session,
        ITeldaNorCloudClient cloud,
        IAppStateService appState,
        ICatalogService catalog,
        CatalogSession catalogSession,
        CatalogChangeHub catalogChanges,
        IToastService toasts,
        ILogger<CloudCatalogSync> logger)
    {
        _session = session;
        _cloud = cloud;
        _appState = appState;
        _catalog = catalog;
        _catalogSession = catalogSession;
        _catalogChanges = catalogChanges;
        _toasts = toasts;
        _logger = logger;
    }

    public void Start()
    {
        // Later calls return here, so the handlers are never attached twice.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;

        _sessionSubscription = _session.Changed.Subscribe(_ =>
        {
            if (_session.IsSignedIn)
                Schedule(Debounce);
        });
        _catalogChanges.Changed += OnCatalogChanged;

        // Schedules a first run when the session is already signed in at start-up.
        if (_session.IsSignedIn)
            Schedule(Debounce);
    }

    public void NotifyChanged() => OnCatalogChanged();

    /// <summary>
    /// Drops any pending delayed run and syncs at once; errors reach the caller without a toast,
    /// and only Dispose can cancel the run.
    /// </summary>
    public async Task<CloudCatalogSyncResult> SyncNowAsync()
    {
        CancelDebounce();
        return await RunAsync(showToastOnError: false, cancellationToken: _lifetime.Token);
    }

    public void Dispose()
    {
        // Cancels the lifetime first so that linked debounce tokens and a running round see
        // cancellation before the sources are disposed.
        _lifetime.Cancel();
        CancelDebounce();
        _catalogChanges.Changed -= OnCatalogChanged;
        _sessionSubscription?.Dispose();
        _lifetime.Dispose();
        _gate.Dispose();
    }

    private void OnCatalogChanged()
    {
        if (!_session.IsSignedIn) return;

        // Edits made while a sync holds the gate only set the flag; the running loop sees it and
        // does another round instead of queueing a delay, or, past its last check, the release
        // schedules one.
        Interlocked.Exchange(ref _dirty, 1);
        if (_gate.CurrentCount == 0)
            return;

        Schedule(Debounce);
    }

    private void Schedule(TimeSpan delay)
    {
        // Linking to the lifetime token lets Dispose cancel this delay.
        var next = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var previous = Interlocked.Exchange(ref _debounce, next);
        // The replaced run's delay throws OperationCanceledException, which RunDebouncedAsync
        // swallows.
        previous?.Cancel();
        previous?.Dispose();

        // Fire-and-forget; RunDebouncedAsync catches and logs its own failures, so nothing awaits
        // it.
        _ = RunDebouncedAsync(delay, next.Token);
    }

    private void CancelDebounce()
    {
        var previous = Interlocked.Exchange(ref _debounce, null);
        previous?.Cancel();
        previous?.Dispose();
    }

    private async Task RunDebouncedAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(delay, cancellationToken);
            await RunAsync(showToastOnError: false, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Newer edit scheduled another push, or session changed.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Background cloud sync failed.");
        }
    }

    private async Task<CloudCatalogSyncResult> RunAsync(bool showToastOnError, CancellationToken cancellationToken)
    {
        // Returns Skipped without taking the gate when signed out or when the token is blank.
        if (!_session.IsSignedIn || string.IsNullOrWhiteSpace(_session.Token))
            return CloudCatalogSyncResult.Skipped();

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var result = CloudCatalogSyncResult.Skipped();
            do
            {
                // Cleared before the round, so an edit during it sets the flag again and the while
                // check runs another round. For example, an edit during a team upload gives two
                // rounds, and the second round's result is returned.
                Interlocked.Exchange(ref _dirty, 0);
                result = await PushThenPullAsync(cancellationToken);
            }
            while (Interlocked.Exchange(ref _dirty, 0) == 1);

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without logging or a toast.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cloud sync failed.");
            if (showToastOnError)
                _toasts.Show(DescribeFailure(ex), ToastKind.Error);
            throw;
        }
        finally
        {
            _gate.Release();
            // Catches an edit that landed after the loop's last check but before the release;
            // OnCatalogChanged saw the gate taken and did not schedule.
            if (Volatile.Read(ref _dirty) == 1 && !cancellationToken.IsCancellationRequested)
                Schedule(Debounce);
        }
    }

    private async Task<CloudCatalogSyncResult> PushThenPullAsync(CancellationToken cancellationToken)
    {
        // Not null here, because RunAsync returned early for a blank token.
        var token = _session.Token!;
        var baseUrl = _session.BaseUrl;
        var personal = await _appState.ExportPersonalAsync(cancellationToken);
        // Downloading first gives the cloud's Personal count for the empty-upload guard, and this
        // copy may be reused as the final snapshot.
        var remote = await _cloud.DownloadSyncAsync(baseUrl, token, cancellationToken);

        // Never wipe a non-empty cloud mirror with an empty first snapshot of a new install.
        var skipEmptyPersonalUpload = personal.Scripts.Count == 0 && remote.Personal.Scripts.Count > 0;
        if (!skipEmptyPersonalUpload)
            await _cloud.UploadPersonalAsync(baseUrl, token, personal, cancellationToken);

        var teams = await _catalog.ListTreeAsync();
        var teamCount = 0;
        var removed = 0;

        // Only cloud teams are uploaded; local-only teams are not touched.
        foreach (var team in teams.Where(item => item.IsCloud))
        {
            try
            {
                var export = await _appState.ExportTeamAsync(team.Id, cancellationToken);
                await _cloud.UploadTeamAsync(baseUrl, token, team.Id, export, cancellationToken);
                teamCount++;
            }
            catch (CloudForbiddenException)
            {
                // Losing access to a team deletes it locally and counts it, and the loop goes on
                // with the remaining teams.
                await _catalog.DeleteTeamAsync(team.Id);
                removed++;
            }
        }

        // When nothing was uploaded and no team was removed, the first download is applied again
        // instead of downloading a second time.
        var snapshot = skipEmptyPersonalUpload && teamCount == 0 && removed == 0
            ? remote
            : await _cloud.DownloadSyncAsync(baseUrl, token, cancellationToken);

        var result = await _appState.ApplyCloudSyncAsync(snapshot, cancellationToken);
        // Applying the snapshot may delete or replace the selected team, so the selection is reset
        // to a team that still exists.
        // The sync may run off the UI thread (the start-up sync does), while the catalog session and
        // the listeners of the message are bound to the UI, so both changes are made on the UI thread.
        await RestoreCatalogSessionAsync();
        await Dispatcher.UIThread.InvokeAsync(() => MessageBus.Current.SendMessage(new AppStateImportedMessage()));

        // For example, 3 teams, 1 script and 2 removals give "Synced Personal and 3 team(s) (1
        // script) with TeldaNor Cloud. Removed 2 team(s) you no longer belong to."
        var removedNote = removed == 0
            ? string.Empty
            : $" Removed {removed} team(s) you no longer belong to.";
        var scriptLabel = result.ScriptCount == 1 ? "1 script" : $"{result.ScriptCount} scripts";

        return new CloudCatalogSyncResult
        {
            Ran = true,
            TeamCount = teamCount,
            ScriptCount = result.ScriptCount,
            RemovedTeamCount = removed,
            Message = $"Synced Personal and {teamCount} team(s) ({scriptLabel}) with TeldaNor Cloud.{removedNote}"
        };
    }

    private async Task RestoreCatalogSessionAsync()
    {
        var teams = await _catalog.ListTreeAsync();
        // Keeps the current team if it still exists, else picks the default team, else the first
        // one; an empty list leaves the selection as it is.
        var current = teams.FirstOrDefault(item => item.Id == _catalogSession.TeamId)
            ?? teams.FirstOrDefault(item => item.IsDefault)
            ?? teams.FirstOrDefault();
        if (current is not null)
            await Dispatcher.UIThread.InvokeAsync(() => _catalogSession.SetTeam(current.Id, current.Name));
    }

    private static string DescribeFailure(Exception ex)
    {
        // TaskCanceledException derives from OperationCanceledException, so cancellation is
        // reported as a timeout; otherwise the exception's own message is used, or a generic one
        // when that is blank.
        if (ex is TaskCanceledException or OperationCanceledException)
            return "Sync timed out talking to TeldaNor Cloud.";

        if (!string.IsNullOrWhiteSpace(ex.Message))
            return ex.Message;

        return "Could not sync with TeldaNor Cloud.";
    }
}
