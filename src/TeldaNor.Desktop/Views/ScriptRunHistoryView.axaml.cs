/*
 * Shows run history either docked in place or in a separate window. Popping out builds a second
 * view bound to the same DataContext, hides its own full-view and pop-out buttons, and wires its
 * snap-back button back to this owner's close logic. While popped out, the docked host is hidden
 * behind a placeholder. Snapping back or closing the window restores the docked layout.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Desktop.Views;

public partial class ScriptRunHistoryView : UserControl
{
    /// <summary>
    /// Set only on the pop-out copy. It runs the owner's ClosePopOut, so the owner's window field
    /// and layout are reset.
    /// </summary>
    private Action? SnapBackRequested { get; set; }
    private Window? _popOutWindow;
    private bool _isPopOutInstance;
    /// <summary>
    /// Guard against re-entering ShowDocked. ClosePopOut also checks it.
    /// </summary>
    private bool _restoring;

    public ScriptRunHistoryView()
    {
        InitializeComponent();
    }

    public void ConfigureAsPopOutInstance()
    {
        _isPopOutInstance = true;
        FullViewButton.ClearValue(IsVisibleProperty);
        FullViewButton.IsVisible = false;
        PopOutButton.IsVisible = false;
        SnapBackButton.IsVisible = true;
    }

    private async void CopyOutput_Click(object? sender, RoutedEventArgs e)
    {
        await HistoryOutputView.CopyAllAsync();
    }

    private void FindOutput_Click(object? sender, RoutedEventArgs e)
    {
        HistoryOutputView.OpenFind();
    }

    private void PopOut_Click(object? sender, RoutedEventArgs e)
    {
        if (_isPopOutInstance)
        {
            return;
        }

        // A repeat click brings the existing window forward instead of opening a second one.
        if (_popOutWindow is { })
        {
            SecondaryWindows.Activate(_popOutWindow);
            return;
        }

        // Create a second instance bound to the SAME view model.
        var instance = new ScriptRunHistoryView { DataContext = DataContext };
        instance.ConfigureAsPopOutInstance();
        instance.SnapBackRequested = () => ClosePopOut();

        var title = DataContext is ScriptRunHistoryViewModel vm ? vm.Title : "Run history";
        _popOutWindow = SecondaryWindows.Create(
            title,
            new Avalonia.Controls.Border
            {
                Padding = new Avalonia.Thickness(16),
                Child = instance
            },
            960,
            640,
            640,
            400);
        _popOutWindow.Closed += OnPopOutClosed;

        DockedHost.IsVisible = false;
        PoppedPlaceholder.IsVisible = true;
        SecondaryWindows.Show(_popOutWindow);
    }

    private void SnapBack_Click(object? sender, RoutedEventArgs e)
    {
        if (_isPopOutInstance)
        {
            // The pop-out copy holds no window reference, so it asks its owner to do the closing.
            SnapBackRequested?.Invoke();
            return;
        }

        ClosePopOut();
    }

    private void ClosePopOut()
    {
        var win = _popOutWindow;
        if (win is null || _restoring)
        {
            ShowDocked();
            return;
        }

        // The field is cleared before Close, and any failure while closing is swallowed, so the
        // docked view is still restored below.
        _popOutWindow = null;
        try
        {
            win.Content = null;
            win.Close();
        }
        catch
        {
        }

        ShowDocked();
    }

    private void OnPopOutClosed(object? sender, EventArgs e)
    {
        if (sender is Window w)
        {
            w.Closed -= OnPopOutClosed;
        }

        _popOutWindow = null;
        // Posted at background priority, so the docked view reappears only after the close event
        // has been handled.
        Avalonia.Threading.Dispatcher.UIThread.Post(ShowDocked, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void ShowDocked()
    {
        if (_restoring)
        {
            return;
        }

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
