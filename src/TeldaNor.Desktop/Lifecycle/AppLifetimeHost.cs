using System.Reactive;
using System.Reflection;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Scheduling;
using TeldaNor.Desktop.Updates;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace TeldaNor.Desktop.Lifecycle;

/// <summary>
/// Owns the classic-desktop lifecycle policy: the view models talk to this host instead of
/// reaching into <see cref="Application.ApplicationLifetime"/> directly. Closing the main
/// window backgrounds the app (unless an update is applying), re-activation reopens it, and
/// process-level quit requests are cancelled and confirmed through Force Quit.
/// </summary>
public sealed class AppLifetimeHost
{
    // IsOSShutdown lives on the args type but is not part of the public, source-stable
    // surface across Avalonia minor versions. Resolve it once and cache the accessor.
    private static readonly PropertyInfo? IsOsShutdownProperty = typeof(ShutdownRequestedEventArgs)
        .GetProperty("IsOSShutdown", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Null until Attach runs; every window operation below returns early while it is null.
    /// </summary>
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    /// <summary>
    /// Set once and never cleared: after a quit starts, window closes are allowed and both prompts
    /// are skipped.
    /// </summary>
    private bool _isQuitting;
    /// <summary>
    /// Guards against stacking a second background confirmation while the first is still awaiting.
    /// </summary>
    private bool _exitPromptInProgress;
    private bool _forceQuitPromptInProgress;

    public bool IsQuitting => _isQuitting;

    public ICommand ShowMainWindowCommand { get; }

    public ICommand ShowQuickActionsCommand { get; }

    public ICommand ExitToBackgroundCommand { get; }

    public ICommand ForceQuitCommand { get; }

    public AppLifetimeHost()
    {
        ShowMainWindowCommand = ReactiveCommand.Create(ShowMainWindow);
        ShowQuickActionsCommand = ReactiveCommand.Create(ShowQuickActions);
        ExitToBackgroundCommand = ReactiveCommand.CreateFromTask(ExitToBackgroundAsync);
        ForceQuitCommand = ReactiveCommand.CreateFromTask(ForceQuitAsync);
    }

    public void Attach(IClassicDesktopStyleApplicationLifetime desktop)
    {
        _desktop = desktop;
        // With explicit shutdown, hiding or closing the last window never ends the process; only
        // Shutdown() in QuitNow or an OS shutdown does.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        desktop.ShutdownRequested += OnShutdownRequested;

        if (Application.Current is { } app
            && app.TryGetFeature<IActivatableLifetime>(out var activatable)
            && activatable is not null)
        {
            activatable.Activated += OnActivated;
        }

        SecondaryWindows.EnsureDockMenu();
    }

    /// <summary>
    /// Closes driven by application or OS shutdown may proceed. Any other close of the main
    /// window — title bar, macOS chrome, Cmd+W, taskbar — backgrounds instead.
    /// </summary>
    public bool ShouldAllowWindowClose(WindowCloseReason reason)
        => _isQuitting || reason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown;

    public void ShowMainWindow()
    {
        var window = _desktop?.MainWindow;
        if (window is null)
        {
            return;
        }

        // Posted at Input priority so a call from a non-UI thread or tray callback touches the
        // window only on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // Show alone does not un-minimize a window, so restore it first.
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                window.Show();
                window.Activate();
                window.Focus();
            }
            catch
            {
                // Ignore transient window lifecycle races during activation/restore.
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Shows Quick Actions (the minimized view) as an explicit user action.
    /// </summary>
    public void ShowQuickActions()
    {
        try
        {
            if (Program.Services?.GetService<MinimizedViewHost>() is { } minimizedViewHost)
            {
                minimizedViewHost.Show();
            }
        }
        catch
        {
            // Ignore transient UI/service lifecycle races while showing the minimized view.
        }
    }

    public async Task ExitToBackgroundAsync()
    {
        if (_isQuitting || _exitPromptInProgress)
        {
            return;
        }

        _exitPromptInProgress = true;
        try
        {
            if (!await MessageBox.ConfirmAsync(
                    "TeldaNor stays running",
                    "Closing keeps TeldaNor running in the background so sync and scripts can continue. Open it again from the tray or Dock. Use Force Quit to fully exit.",
                    "Keep running"))
            {
                return;
            }

            // Re-checked after the await because a quit may have started while the dialog was
            // open.
            if (_isQuitting)
            {
                return;
            }

            HideMainWindow();
        }
        finally
        {
            _exitPromptInProgress = false;
        }
    }

    public async Task ForceQuitAsync()
    {
        if (_isQuitting || _forceQuitPromptInProgress)
        {
            return;
        }

        _forceQuitPromptInProgress = true;
        try
        {
            // The confirmation needs the main window on screen, which matters when the quit
            // arrives while the app is backgrounded. The show is posted, so wait for it to run
            // before the dialog looks for its owner.
            ShowMainWindow();
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Input);
            if (!await MessageBox.ConfirmAsync(
                    "Force Quit TeldaNor?",
                    "TeldaNor will stop completely. Background sync and any running scripts will stop.",
                    "Force Quit"))
            {
                return;
            }

            // A quit may have begun during the await (for example an update quit); quitting twice
            // would repeat teardown.
            if (_isQuitting)
            {
                return;
            }

            QuitNow();
        }
        finally
        {
            _forceQuitPromptInProgress = false;
        }
    }

    private void HideMainWindow()
    {
        var window = _desktop?.MainWindow;
        if (window is null)
        {
            return;
        }

        try
        {
            window.Hide();
        }
        catch
        {
            // Ignore races if the window is already closing.
        }
    }

    /// <summary>Exit path for installing an update: bypasses the background prompt.</summary>
    public void QuitForUpdate() => QuitNow();

    private void QuitNow()
    {
        // Set before teardown so the window closes triggered by Shutdown() pass
        // ShouldAllowWindowClose and OnShutdownRequested returns early.
        _isQuitting = true;
        try
        {
            // Blocks the UI thread until scheduled work stops, so the process does not tear down
            // mid-run.
            Program.Services?.GetService<ScheduleHost>()?.StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // Ignore schedule shutdown failures during process teardown.
        }

        try
        {
            Program.Services?.GetService<MinimizedViewHost>()?.Dispose();
        }
        catch
        {
            // Ignore hotkey teardown failures during process shutdown.
        }

        try
        {
            Program.Services?.GetService<AppUpdateHost>()?.Dispose();
        }
        catch
        {
            // Ignore update-host teardown failures during process shutdown.
        }

        // Runs last so services are already stopped when windows close.
        _desktop?.Shutdown();
    }

    private void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        if (_isQuitting)
        {
            return;
        }

        // OS-initiated shutdown (log off / restart) must not be cancelled or prompted.
        if (IsOsShutdown(e))
        {
            // Marking the quit lets the main window's close through during the OS shutdown.
            _isQuitting = true;
            return;
        }

        // User-initiated quit reaching the process level (Cmd+Q, app menu) is cancelled
        // and confirmed through the Force Quit prompt instead.
        e.Cancel = true;
        // Fire-and-forget: the handler cannot await, and a confirmed prompt calls Shutdown() again
        // later.
        _ = ForceQuitAsync();
    }

    private void OnActivated(object? sender, ActivatedEventArgs e)
    {
        if (e.Kind == ActivationKind.Reopen)
        {
            ShowMainWindow();
        }
    }

    private static bool IsOsShutdown(ShutdownRequestedEventArgs e)
    {
        try
        {
            // A missing property or a non-bool value counts as not OS-initiated, so the request
            // goes to the Force Quit prompt.
            return IsOsShutdownProperty?.GetValue(e) is true;
        }
        catch
        {
            return false;
        }
    }
}
