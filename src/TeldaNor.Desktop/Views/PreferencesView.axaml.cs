using System;
using Avalonia.Controls;
using Avalonia.Input;
using TeldaNor.Desktop.Lifecycle.Hotkeys;
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Desktop.Views;

public partial class PreferencesView : UserControl
{
    public PreferencesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs alongside BeginRecordHotkeyCommand; stops at the first focusable Border up the tree,
    /// and does nothing if none is found.
    /// </summary>
    private void OnRecordHotkeyClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Focus the containing border so it receives key-down events
        for (var parent = sender as Control; parent is not null; parent = parent.Parent as Control)
        {
            if (parent is Border border && border.Focusable)
            {
                border.Focus();
                break;
            }
        }
    }

    /// <summary>
    /// async void because it is an event handler; exceptions from ApplyRecordedHotkeyAsync are not
    /// caught here and surface on the UI thread.
    /// </summary>
    private async void OnHotkeyKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm || !vm.IsRecordingHotkey)
            return;

        // Marked handled before any check so Esc and bare modifiers also stop bubbling while
        // recording.
        e.Handled = true;

        if (e.Key == Key.Escape)
        {
            vm.ClearHotkeyRecordingCommand.Execute(null);
            return;
        }

        // Ignore pure modifier presses
        if (e.Key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;

        // The combination is taken from the first non-modifier key, with whatever modifiers are
        // held at that moment.
        await vm.ApplyRecordedHotkeyAsync(new HotkeyBinding(e.Key, e.KeyModifiers));
    }
}
