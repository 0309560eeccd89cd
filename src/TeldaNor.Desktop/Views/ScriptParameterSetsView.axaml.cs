using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TeldaNor.Desktop.Dialogs;

namespace TeldaNor.Desktop.Views;

/// <summary>
/// Script parameter sets editor with a collapsed panel, expanded view, and optional pop-out window.
/// </summary>
public partial class ScriptParameterSetsView : UserControl
{
    private Window? _popOutWindow;
    /// <summary>
    /// True only on the clone hosted in the pop-out window; it makes PopOut a no-op and routes
    /// SnapBack to the owning view through SnapBackRequested.
    /// </summary>
    private bool _isPopOutInstance;
    /// <summary>
    /// Re-entrancy flag set while ShowDocked applies visibility; ClosePopOut also checks it and
    /// only re-docks while it is set.
    /// </summary>
    private bool _restoring;

    public ScriptParameterSetsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Configure the control when it is the pop-out window content.
    /// </summary>
    public void ConfigureAsPopOutInstance()
    {
        _isPopOutInstance = true;
        FullViewButton.ClearValue(IsVisibleProperty);
        FullViewButton.IsVisible = false;
        PopOutButton.IsVisible = false;
        SnapBackButton.IsVisible = true;
    }

    private void PopOut_Click(object? sender, RoutedEventArgs e)
    {
        if (_isPopOutInstance)
            return;

        // A second PopOut click reuses the open window instead of creating another clone.
        if (_popOutWindow is not null)
        {
            SecondaryWindows.Activate(_popOutWindow);
            return;
        }

        // The clone shares this view's DataContext, so both views bind to the same view model.
        var clone = new ScriptParameterSetsView { DataContext = DataContext };
        clone.ConfigureAsPopOutInstance();
        // The clone's snap-back button closes the window through this owning instance.
        clone.SnapBackRequested = () => ClosePopOut();
        // The title falls back to "Parameter sets" when DataContext is not a
        // ScriptParameterSetsViewModel.
        _popOutWindow = SecondaryWindows.Create(
            DataContext is ViewModels.ScriptParameterSetsViewModel vm
                ? vm.Title
                : "Parameter sets",
            new Border { Padding = new Avalonia.Thickness(16), Child = clone },
            720, 560, 480, 360);
        // Covers the window being closed by means other than the snap-back button.
        _popOutWindow.Closed += OnPopOutClosed;

        DockedHost.IsVisible = false;
        PoppedPlaceholder.IsVisible = true;
        SecondaryWindows.Show(_popOutWindow);
    }

    private void SnapBack_Click(object? sender, RoutedEventArgs e)
    {
        if (_isPopOutInstance)
        {
            SnapBackRequested?.Invoke();
            return;
        }

        ClosePopOut();
    }

    private void ClosePopOut()
    {
        var w = _popOutWindow;
        if (w is null || _restoring)
        {
            ShowDocked();
            return;
        }

        // Cleared first so a later PopOut builds a fresh window; content is detached before Close,
        // and any exception is swallowed so the docked view still returns.
        _popOutWindow = null;
        try
        {
            w.Content = null;
            w.Close();
        }
        catch
        {
            // ignore
        }

        ShowDocked();
    }

    private void OnPopOutClosed(object? sender, EventArgs e)
    {
        // Unsubscribes so each window's handler runs once.
        if (sender is Window w)
            w.Closed -= OnPopOutClosed;
        _popOutWindow = null;
        // Re-docking is queued at Background priority, so it runs after the Closed handler
        // returns.
        Dispatcher.UIThread.Post(ShowDocked, DispatcherPriority.Background);
    }

    private void ShowDocked()
    {
        if (_restoring)
            return;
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

    /// <summary>
    /// Set only on the pop-out clone, by its owner.
    /// </summary>
    private Action? SnapBackRequested { get; set; }
}
