/*
 * A view model for the About page that shows the app name, version and platform, and lets the user
 * check for an update and install it. Both commands share one busy state, so neither can start
 * while a check or install is running. Every change the service announces is posted to the UI
 * thread, where the page copies the service's available update into UpdateVersion. Installing
 * reads the update from the service, downloads it with progress shown, asks the user to confirm,
 * then starts the installer and quits the app.
 */
using System.Reactive.Linq;
using System.Windows.Input;
using TeldaNor.Core.Updates;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Lifecycle;
using TeldaNor.Desktop.Notifications;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// The About / Check for Updates page: shows the running version and drives the
/// check → download (with progress) → install-and-quit flow. The heavy lifting lives
/// in <see cref="IAppUpdateService"/>; this VM only sequences and surfaces state, and
/// reconciles with the service so a check made elsewhere shows up here too.
/// </summary>
public sealed class AboutViewModel : ViewModelBase, IDisposable
{
    private readonly IAppUpdateService _updates;
    private readonly IToastService _toasts;
    private readonly AppLifetimeHost _lifetime;
    /// <summary>
    /// Kept in a field so Dispose can remove the same delegate instance it added.
    /// </summary>
    private readonly EventHandler _changedHandler;

    /// <summary>
    /// A new source is made for each install, and Dispose cancels it so a running download stops.
    /// </summary>
    private CancellationTokenSource? _installCts;

    private bool _isChecking;
    private bool _isInstalling;
    private string? _updateVersion;
    private string _updateStatus = string.Empty;
    private string _progressText = string.Empty;

    public AboutViewModel(IAppUpdateService updates, IToastService toasts, AppLifetimeHost lifetime)
    {
        _updates = updates;
        _toasts = toasts;
        _lifetime = lifetime;

        // Enabled only while neither a check nor an install is running.
        CheckForUpdatesCommand = ReactiveCommand.CreateFromTask(
            CheckForUpdatesAsync,
            this.WhenAnyValue(x => x.IsBusy).Select(busy => !busy));

        // The setters raise change notices for IsUpdateAvailable and IsBusy by hand, and that is
        // what makes this guard update.
        InstallUpdateCommand = ReactiveCommand.CreateFromTask(
            InstallUpdateAsync,
            this.WhenAnyValue(x => x.IsUpdateAvailable, x => x.IsBusy, (available, busy) => available && !busy));

        // Keep this page in step with the service.
        _changedHandler = (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(SyncFromService);
        // Posting moves the sync onto the UI thread, whatever thread raises Changed, so property
        // notices fire there.
        _updates.Changed += _changedHandler;
        // Seeds the page from state the service already holds, before any Changed event arrives.
        SyncFromService();
    }

    public string AppName => "TeldaNor";

    public string Version => AppVersion.Current;

    /// <summary>e.g. "macOS (arm64)" — handy when diagnosing "which build did I download".</summary>
    public string PlatformName { get; } = DescribePlatform();

    /// <summary>
    /// A null, empty or whitespace-only version counts as no update.
    /// </summary>
    public bool IsUpdateAvailable => !string.IsNullOrWhiteSpace(_updateVersion);

    public string? UpdateVersion
    {
        get => _updateVersion;
        private set
        {
            // Returns early so the two dependent notices below are not raised when nothing
            // changed.
            if (string.Equals(_updateVersion, value, StringComparison.Ordinal))
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _updateVersion, value);
            // Both values are computed from _updateVersion, so bindings learn of them only through
            // these notices.
            this.RaisePropertyChanged(nameof(IsUpdateAvailable));
            this.RaisePropertyChanged(nameof(UpdateBannerText));
        }
    }

    /// <summary>Prominent banner line, e.g. "Version 1.4.1 is available (you have 1.4.0)."</summary>
    public string UpdateBannerText => IsUpdateAvailable
        ? $"Version {UpdateVersion} is available (you have {Version})."
        : string.Empty;

    /// <summary>One-line result of a manual check, e.g. "You're up to date." (not a toast).</summary>
    public string UpdateStatus
    {
        get => _updateStatus;
        private set
        {
            this.RaiseAndSetIfChanged(ref _updateStatus, value);
            // HasUpdateStatus is computed, so it is announced with its source.
            this.RaisePropertyChanged(nameof(HasUpdateStatus));
        }
    }

    public bool HasUpdateStatus => !string.IsNullOrWhiteSpace(UpdateStatus);

    public string ProgressText
    {
        get => _progressText;
        private set
        {
            this.RaiseAndSetIfChanged(ref _progressText, value);
            // HasProgressText is computed, so it is announced with its source.
            this.RaisePropertyChanged(nameof(HasProgressText));
        }
    }

    public bool HasProgressText => !string.IsNullOrWhiteSpace(ProgressText);

    public bool IsChecking
    {
        get => _isChecking;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isChecking, value);
            // IsBusy feeds both command guards, so it must be announced as well.
            this.RaisePropertyChanged(nameof(IsBusy));
        }
    }

    public bool IsInstalling
    {
        get => _isInstalling;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isInstalling, value);
            this.RaisePropertyChanged(nameof(IsBusy));
        }
    }

    public bool IsBusy => IsChecking || IsInstalling;

    public ICommand CheckForUpdatesCommand { get; }

    public ICommand InstallUpdateCommand { get; }

    public void Dispose()
    {
        _updates.Changed -= _changedHandler;
        // Cancelling makes a download still in progress end with OperationCanceledException.
        _installCts?.Cancel();
        _installCts?.Dispose();
        _installCts = null;
    }

    private void SyncFromService()
    {
        var available = _updates.AvailableUpdate;
        UpdateVersion = available?.Version;

        // While installing, a Changed event that clears the update leaves the download progress on
        // screen.
        if (available is null && !IsInstalling)
        {
            ProgressText = string.Empty;
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        // Set before the await so both commands are disabled for the whole check.
        IsChecking = true;
        UpdateStatus = string.Empty;
        ProgressText = string.Empty;

        try
        {
            var result = await _updates.CheckAsync(AppVersion.Current);
            // Must run before the branch below, because UpdateBannerText reads UpdateVersion,
            // which this sync sets.
            SyncFromService();

            if (result.Update is null)
            {
                UpdateStatus = "You're up to date.";
                _toasts.Show("TeldaNor is up to date.", ToastKind.Info);
            }
            else
            {
                UpdateStatus = UpdateBannerText;
            }
        }
        catch (Exception ex)
        {
            UpdateStatus = "Could not check for updates.";
            _toasts.Show("Update check failed: " + ex.Message, ToastKind.Error);
        }
        finally
        {
            // Runs on success and on failure, so the commands always become enabled again.
            IsChecking = false;
        }
    }

    private async Task InstallUpdateAsync()
    {
        // Reads the service rather than UpdateVersion and does nothing if no update is available.
        var update = _updates.AvailableUpdate;
        if (update is null)
        {
            return;
        }

        // Any earlier source is cancelled and disposed before it is replaced.
        _installCts?.Cancel();
        _installCts?.Dispose();
        _installCts = new CancellationTokenSource();
        var ct = _installCts.Token;

        IsInstalling = true;
        UpdateStatus = string.Empty;
        ProgressText = "Downloading…";

        try
        {
            // A negative value shows no percentage. For example, 0.423 is shown as "Downloading…
            // 42%".
            var progress = new Progress<double>(value =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    ProgressText = value < 0
                        ? "Downloading…"
                        : $"Downloading… {value * 100:0}%";
                }));

            var localPath = await _updates.DownloadAsync(update, progress, ct);

            // Asks only after the download has finished. Declining clears the progress text and
            // returns without starting the installer.
            var confirmed = await MessageBox.ConfirmAsync(
                "Install update?",
                "TeldaNor " + update.Version + " is ready. TeldaNor will quit so the installer can run.",
                "Install and quit");

            if (!confirmed)
            {
                ProgressText = string.Empty;
                UpdateStatus = "Install cancelled.";
                return;
            }

            ProgressText = "Starting installer…";
            // The installer starts before the app quits.
            _updates.LaunchInstaller(localPath);
            _lifetime.QuitForUpdate();
        }
        catch (OperationCanceledException)
        {
            ProgressText = string.Empty;
            UpdateStatus = "Download cancelled.";
        }
        catch (Exception ex)
        {
            ProgressText = string.Empty;
            UpdateStatus = "Install failed.";
            _toasts.Show("Update failed: " + ex.Message, ToastKind.Error);
        }
        finally
        {
            // Clears the busy state on every path, including the cancel path.
            IsInstalling = false;
        }
    }

    private static string DescribePlatform()
    {
        // Any OS other than these three shows the runtime's full OS description.
        var os = OperatingSystem.IsMacOS() ? "macOS"
            : OperatingSystem.IsWindows() ? "Windows"
            : OperatingSystem.IsLinux() ? "Linux"
            : System.Runtime.InteropServices.RuntimeInformation.OSDescription;

        // Lowercases the Architecture enum name, for example "arm64" or "x64".
        var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        return $"{os} ({arch})";
    }
}
