/*
 * Registers a global shortcut that toggles a topmost overlay window, and manages that window from
 * first creation through disposal. Start runs Rebind once: it reads the stored gesture, clears any
 * earlier registration and registers Toggle as the callback, showing an error toast if
 * registration fails. Show and Toggle post their work to the UI thread, and the window and its
 * view model are created on first use. After each Show, a short grace period stops the window's
 * Deactivated event from hiding the overlay while it is still taking focus. On hide, the main
 * window is pushed back to hidden if it was not visible when the overlay opened.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Threading;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Lifecycle.Hotkeys;
using TeldaNor.Desktop.Notifications;
using TeldaNor.Desktop.Preferences;
using TeldaNor.Desktop.ViewModels;
using TeldaNor.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace TeldaNor.Desktop.Lifecycle;

/// <summary>
/// Owns the global hotkey registration and the minimized view's lifetime. Toggling shows or
/// hides the overlay; dismissing it hides the main window again if it was hidden before the
/// overlay opened.
/// </summary>
public sealed class MinimizedViewHost : IDisposable
{
    private readonly UiPreferences _preferences;
    private readonly IGlobalHotkeyService _hotkeys;
    private readonly IToastService _toasts;
    private readonly IServiceProvider _services;

    private MinimizedWindow? _window;
    private MinimizedViewModel? _viewModel;
    /// <summary>
    /// While true, OnDeactivated does nothing. Show and Hide set it, and only the grace timer's
    /// tick clears it.
    /// </summary>
    private bool _suppressDeactivateHide;
    /// <summary>
    /// Captured on each Show and read by Hide to decide whether the main window must be hidden
    /// again.
    /// </summary>
    private bool _mainWasVisibleOnShow;
    private DispatcherTimer? _deactivateGrace;

    private bool _started;
    private bool _disposed;

    public ICommand ShowCommand { get; }

    public ICommand ToggleCommand { get; }

    public MinimizedViewHost(
        UiPreferences preferences,
        IGlobalHotkeyService hotkeys,
        IToastService toasts,
        IServiceProvider services)
    {
        _preferences = preferences;
        _hotkeys = hotkeys;
        _toasts = toasts;
        _services = services;

        ShowCommand = ReactiveCommand.Create(Show);
        ToggleCommand = ReactiveCommand.Create(Toggle);
    }

    /// <summary>
    /// Calling it again, or after Dispose, does nothing, so the first registration happens only
    /// once.
    /// </summary>
    public void Start()
    {
        if (_started || _disposed)
        {
            return;
        }

        _started = true;
        Rebind();
    }

    /// <summary>
    /// Re-reads the persisted shortcut. Called on startup and after a Settings change.
    /// </summary>
    public void Rebind()
    {
        if (_disposed)
        {
            return;
        }

        // A missing or unparseable stored value falls back to the default gesture rather than
        // leaving no shortcut.
        var binding = HotkeyBinding.ParseOrDefault(_preferences.MinimizedViewHotkey);

        // Unregister before the support check so that changing the shortcut never leaves the old
        // gesture still active.
        _hotkeys.Unregister();

        if (!_hotkeys.IsSupported)
        {
            return;
        }

        if (!_hotkeys.TryRegister(binding, Toggle))
        {
            // DisplayLabel turns the gesture into the platform label, for example Cmd and Shift
            // glyphs on macOS.
            _toasts.Show(
                $"Could not register shortcut {HotkeyBinding.DisplayLabel(binding.ToGestureString())}. It may already be in use.",
                ToastKind.Error);
        }
    }

    public void Show()
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                EnsureWindow();
                if (_window is null || _viewModel is null)
                {
                    return;
                }

                _viewModel.PrepareForShow();
                _viewModel.RefreshAsync();
                // Read before the overlay shows and takes focus, so the value reflects the main
                // window's state beforehand.
                _mainWasVisibleOnShow = IsMainWindowVisible();

                // Activating the overlay can raise deactivation events right away; without this
                // flag the new overlay could hide itself at once.
                _suppressDeactivateHide = true;

                _window.Topmost = true;

                _window.Show();
                _window.Activate();
                _window.Focus();

                _viewModel.FocusSearchRequested?.Invoke();

                ArmDeactivateGrace();
            }
            catch
            {
                // Recover gracefully from transient window lifecycle/activation failures.
            }
        }, DispatcherPriority.Input);
    }

    public void YieldToChildWindows()
    {
    }

    public void Hide()
    {
        void HideCore()
        {
            try
            {
                if (_window is null)
                {
                    return;
                }

                // Stopping the timer keeps the suppress flag set, so the Deactivated event raised
                // by hiding cannot re-enter Hide.
                _deactivateGrace?.Stop();
                _suppressDeactivateHide = true;
                _viewModel?.OnDismissed();
                _window.Hide();

                if (!_mainWasVisibleOnShow)
                {
                    KeepMainWindowInBackground();
                }
            }
            catch
            {
                // Recover gracefully from transient window lifecycle/activation failures.
            }
        }

        // On the UI thread the hide happens at once, so callers such as the view model's
        // RequestClose see it complete; from other threads it is posted.
        if (Dispatcher.UIThread.CheckAccess())
        {
            HideCore();
        }
        else
        {
            Dispatcher.UIThread.Post(HideCore, DispatcherPriority.Input);
        }
    }

    public void Toggle()
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                EnsureWindow();
                if (_window is null)
                {
                    return;
                }

                // Only a visible, unminimized and focused overlay counts as open. An overlay that
                // is visible but unfocused gets Show again, which brings it forward.
                var popoverActive = _window.IsVisible
                    && _window.WindowState != WindowState.Minimized
                    && _window.IsActive;
                if (popoverActive)
                {
                    Hide();
                }
                else
                {
                    Show();
                }
            }
            catch
            {
                // Recover gracefully from transient window lifecycle/activation failures.
            }
        }, DispatcherPriority.Input);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before the window closes, because the Closing handler lets a close through only once
        // disposal has begun.
        _disposed = true;

        _hotkeys.Dispose();

        _deactivateGrace?.Stop();
        if (_window is not null)
        {
            try
            {
                // Unhook first so that the deactivation raised by closing does not route back into
                // Hide.
                _window.Deactivated -= OnDeactivated;
                _window.Close();
            }
            catch
            {
                // Ignore teardown races while shutting down.
            }
        }

        _window = null;
        _viewModel?.Dispose();
        _viewModel = null;
    }

    private void EnsureWindow()
    {
        if (_window is not null)
        {
            return;
        }

        _viewModel = _services.GetRequiredService<MinimizedViewModel>();
        // The view model's own close request goes through Hide, so it gets the same main-window
        // handling as the other dismiss paths.
        _viewModel.RequestClose = Hide;

        var view = new MinimizedView { DataContext = _viewModel };

        _window = new MinimizedWindow();
        _window.SetContent(view);
        _window.Deactivated += OnDeactivated;

        _window.Closing += (_, e) =>
        {
            if (_disposed)
            {
                return;
            }

            // Before disposal, every close becomes a hide, so the same window and view model are
            // reused by the next Show.
            e.Cancel = true;
            Hide();
        };
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        if (_suppressDeactivateHide || _disposed)
        {
            return;
        }

        Hide();
    }

    /// <summary>
    /// Each call replaces the timer. For example, after a Show at time 0, focus loss before about
    /// 250 ms is ignored, and a later one hides the overlay.
    /// </summary>
    private void ArmDeactivateGrace()
    {
        _deactivateGrace?.Stop();
        _deactivateGrace = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _deactivateGrace.Tick += (_, _) =>
        {
            // One tick is enough; the timer stops itself so suppression is lifted only once per
            // Show.
            _deactivateGrace!.Stop();
            _suppressDeactivateHide = false;
        };
        _deactivateGrace.Start();
    }

    private static bool IsMainWindowVisible()
    {
        // Without a classic desktop lifetime, the main window is treated as not visible.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return false;
        }

        var main = desktop.MainWindow;
        return main is not null && main.IsVisible;
    }

    private static void KeepMainWindowInBackground()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return;
        }

        var main = desktop.MainWindow;
        if (main is null)
        {
            return;
        }

        // Defer one pump turn so macOS does not restore the window behind our popover.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // Visibility is checked again when the posted work runs, since the window may have
                // changed state in the meantime.
                if (main.IsVisible)
                {
                    main.Hide();
                }
            }
            catch
            {
                // Ignore transient window lifecycle races during app shutdown.
            }
        }, DispatcherPriority.Input);
    }
}
