/*
 * Turns keyboard, focus and double-tap input on a compact panel into commands on a
 * MinimizedViewModel. When the data context changes, the view model receives two focus callbacks,
 * and both post their focus change to the UI dispatcher. OnTunnelKeyDown handles Escape, browse
 * shortcuts and Back for the whole panel. OnSearchKeyDown handles browse shortcuts and Backspace
 * on empty search text. Both rely on TryHandleBrowseShortcut setting e.Handled, so a key is acted
 * on once.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Desktop.Views;

public partial class MinimizedView : UserControl
{
    public MinimizedView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += (_, _) =>
        {
            // The default TextBox focus adorner draws a stroked rectangle
            // around the search box; drop it on this one box.
            if (SearchBox is not null)
                SearchBox.FocusAdorner = null;
            FocusSearch();
        };
        // Registered for both tunnel and bubble, so each key reaches this handler twice; the
        // e.Handled check at its top stops the second pass from repeating a command.
        AddHandler(KeyDownEvent, OnTunnelKeyDown, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MinimizedViewModel vm)
        {
            vm.FocusSearchRequested = FocusSearch;
            vm.FocusPanelRequested = FocusPanel;
        }
    }

    private void FocusSearch()
    {
        // Posting at Input priority delays the focus change until pending input work has run. If
        // the search box is missing or hidden, the panel itself takes focus so keys still arrive.
        Dispatcher.UIThread.Post(() =>
        {
            if (SearchBox is null || !SearchBox.IsVisible)
                Focus();
            else
            {
                SearchBox.Focus();
                // Selecting the existing query lets new typing replace it.
                SearchBox.SelectAll();
            }
        }, DispatcherPriority.Input);
    }

    private void FocusPanel()
    {
        // In Browse, focus the search box; otherwise fall back to the panel root.
        Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is MinimizedViewModel { IsBrowse: true })
                FocusSearch();
            else
                Focus();
        }, DispatcherPriority.Input);
    }

    // SearchBox bubble handler: specific keys for the search control itself.
    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MinimizedViewModel vm)
            return;
        if (TryHandleBrowseShortcut(vm, e))
            return;
        // Backspace on an empty query in Browse closes the panel instead of doing nothing.
        if (e.Key == Key.Back && vm.IsBrowse && string.IsNullOrEmpty(vm.SearchText))
        {
            vm.CloseCommand.Execute().Subscribe();
            e.Handled = true;
        }
    }

    // Panel-level safety net: keys can land while focus is on a non-TextBox child.
    private void OnTunnelKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MinimizedViewModel vm || e.Handled)
            return;

        if (e.Key == Key.Escape)
        {
            vm.CloseCommand.Execute().Subscribe();
            e.Handled = true;
            return;
        }

        if (TryHandleBrowseShortcut(vm, e))
            return;

        // Outside Browse, Backspace steps back, except when a TextBox raised it, so text editing
        // keeps its Backspace.
        if (e.Key == Key.Back && !vm.IsBrowse && e.Source is not TextBox)
        {
            vm.BackCommand.Execute().Subscribe();
            e.Handled = true;
        }
    }

    private static bool TryHandleBrowseShortcut(MinimizedViewModel vm, KeyEventArgs e)
    {
        if (!vm.IsBrowse)
            return false;

        switch (e.Key)
        {
            case Key.Up:
                vm.MoveUpCommand.Execute().Subscribe();
                e.Handled = true;
                return true;

            case Key.Down:
                vm.MoveDownCommand.Execute().Subscribe();
                e.Handled = true;
                return true;

            case Key.Enter:
                // Ctrl+Enter or Meta+Enter opens the item and plain Enter runs it. Any other
                // modifier, e.g. Shift+Enter, returns false and leaves the key unhandled.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
                    vm.OpenSelectedCommand.Execute().Subscribe();
                else if (e.KeyModifiers == KeyModifiers.None)
                    vm.RunSelectedCommand.Execute().Subscribe();
                else
                    return false;
                e.Handled = true;
                return true;

            default:
                return false;
        }
    }

    private void OnScriptDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MinimizedViewModel vm)
            return;
        if (sender is Control { DataContext: MinimizedScriptItem item })
        {
            // Selecting the tapped row first makes RunSelectedCommand act on that row rather than
            // the previous selection.
            vm.SelectCommand.Execute(item).Subscribe();
            vm.RunSelectedCommand.Execute().Subscribe();
        }
    }
}
