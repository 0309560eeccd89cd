using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldaNor.Desktop.Dialogs;

namespace TeldaNor.Desktop.Views;

/// <summary>
/// Run-output chrome (copy / find / freeze / stop icons) wrapping a <see cref="RunOutputView"/>, with a
/// "pop out" affordance. Popping out opens a secondary window holding a new panel that shares this
/// panel's DataContext, and leaves a placeholder in the dock. Hide the pop-out icon via
/// <see cref="AllowPopOut"/>. The popped panel shows snap-back instead of pop-out.
/// </summary>
public partial class RunOutputPanel : UserControl
{
    /// <summary>Whether the pop-out button shows (the popped instance always shows snap-back).</summary>
    public static readonly StyledProperty<bool> AllowPopOutProperty =
        AvaloniaProperty.Register<RunOutputPanel, bool>(nameof(AllowPopOut), defaultValue: true);

    private Window? _popOutWindow;
    private bool _isPopOutInstance;
    private bool _restoring;

    /// <summary>Set on the popped instance: asks the panel it was popped from to close the pop-out.</summary>
    private Action? SnapBackRequested { get; set; }

    public RunOutputPanel()
    {
        InitializeComponent();
        this.GetObservable(AllowPopOutProperty).Subscribe(UpdatePopOutVisibility);
        // This applies the starting value, so the button matches AllowPopOut even if the property
        // never changes.
        UpdatePopOutVisibility(AllowPopOut);
    }

    /// <summary>Show the pop-out icon.</summary>
    public bool AllowPopOut
    {
        get => GetValue(AllowPopOutProperty);
        set => SetValue(AllowPopOutProperty, value);
    }

    /// <summary>
    /// Mark this instance as the popped-out panel: the pop-out icon hides and the snap-back icon shows.
    /// </summary>
    public void ConfigureAsPopOutInstance()
    {
        _isPopOutInstance = true;
        PopOutButton.IsVisible = false;
        SnapBackButton.IsVisible = true;
    }

    private void UpdatePopOutVisibility(bool allow)
    {
        // The popped instance keeps its pop-out button hidden no matter what AllowPopOut says.
        if (_isPopOutInstance) return;
        PopOutButton.IsVisible = allow;
    }

    private async void Copy_Click(object? sender, RoutedEventArgs e) => await OutputView.CopyAllAsync();

    private void Find_Click(object? sender, RoutedEventArgs e) => OutputView.OpenFind();

    private void PopOut_Click(object? sender, RoutedEventArgs e)
    {
        if (!AllowPopOut || _isPopOutInstance) return;
        // Only one pop-out exists per panel. Clicking again brings the existing window to the
        // front.
        if (_popOutWindow is not null)
        {
            SecondaryWindows.Activate(_popOutWindow);
            return;
        }

        // The popped panel shares this DataContext, so both panels bind the same Lines, freeze
        // state and commands.
        var popped = new RunOutputPanel { DataContext = DataContext };
        popped.ConfigureAsPopOutInstance();
        popped.SnapBackRequested = ClosePopOut;
        _popOutWindow = SecondaryWindows.Create(
            "Run output",
            new Border { Padding = new Thickness(16), Child = popped },
            width: 720, height: 480, minWidth: 480, minHeight: 280);
        _popOutWindow.Closed += OnPopOutClosed;

        DockedHost.IsVisible = false;
        PoppedPlaceholder.IsVisible = true;
        SecondaryWindows.Show(_popOutWindow);
    }

    private void SnapBack_Click(object? sender, RoutedEventArgs e)
    {
        // On the popped instance this asks the panel it was popped from to close the pop-out,
        // which restores that panel's dock.
        if (_isPopOutInstance)
        {
            SnapBackRequested?.Invoke();
            return;
        }
        ClosePopOut();
    }

    private void ClosePopOut()
    {
        var window = _popOutWindow;
        // With no window to close, or while the dock is being restored, only the dock is shown. A
        // second snap-back therefore does nothing harmful.
        if (window is null || _restoring)
        {
            ShowDocked();
            return;
        }
        // The field is cleared before Close, so if the Closed handler runs it finds it already
        // null, and PopOut_Click never reactivates a window that is closing.
        _popOutWindow = null;
        try
        {
            // Detach the popped panel before closing the window.
            window.Content = null;
            window.Close();
        }
        catch
        {
            // Window close failed (already closing, disposed, etc.) — just show the dock.
        }
        ShowDocked();
    }

    private void OnPopOutClosed(object? sender, EventArgs e)
    {
        // Unhooking the handler means a closed window never calls back into this panel again. The
        // field is cleared here too, so a close from the title bar lets the next pop-out build a
        // fresh window.
        if (sender is Window window) window.Closed -= OnPopOutClosed;
        _popOutWindow = null;
        // Defer restoring the dock to the dispatcher.
        Avalonia.Threading.Dispatcher.UIThread.Post(ShowDocked, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void ShowDocked()
    {
        // The _restoring guard stops ShowDocked from running again while it is already inside its
        // own try block.
        if (_restoring) return;
        _restoring = true;
        try
        {
            DockedHost.IsVisible = true;
            PoppedPlaceholder.IsVisible = false;
        }
        finally
        {
            _restoring = false;
        }
    }
}
