/*
 * Tracks the secondary windows shown through Show and rebuilds the native dock menu to list them.
 * When the lifetime host is registered, the menu also gets commands to open the main window, quick
 * actions and force quit. Show registers a window once, hooks its close and title changes, and
 * queues a refresh; closing unhooks the window and removes it. Refreshes are combined through a
 * flag, so several changes before the dispatcher runs produce one rebuild at background priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace TeldaNor.Desktop.Dialogs;

public static class SecondaryWindows
{
    /// <summary>
    /// Windows shown and not yet closed, in the order they appear in the menu.
    /// </summary>
    private static readonly List<Window> Open = [];
    /// <summary>
    /// True while a rebuild is posted but has not run yet.
    /// </summary>
    private static bool _dockRefreshQueued;

    public static IReadOnlyList<Window> OpenWindows => Open;

    public static void EnsureDockMenu() => QueueDockMenuRefresh();

    public static Window Create(
        string title,
        Control content,
        double width,
        double height,
        double minWidth = 480,
        double minHeight = 280)
    {
        return new Window
        {
            Title = title,
            Width = width,
            Height = height,
            MinWidth = minWidth,
            MinHeight = minHeight,
            ShowInTaskbar = true,
            ShowActivated = true,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = new SolidColorBrush(Color.Parse("#0F0F0F")),
            Content = content
        };
    }

    public static void Show(Window window)
    {
        // Attaches the handlers only on first registration, so calling Show again adds no
        // duplicate entry.
        if (!Open.Contains(window))
        {
            Open.Add(window);
            window.Closed += OnClosed;
            window.PropertyChanged += OnTitleChanged;
        }

        window.ShowInTaskbar = true;
        window.Show();
        QueueDockMenuRefresh();

        // Activation is posted at Input priority, after the window has been shown; it is skipped
        // if the window closed in between, and errors are ignored.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (!Open.Contains(window)) return;
                window.Activate();
                window.Focus();
            }
            catch
            {
            }
        }, DispatcherPriority.Input);
    }

    public static void Activate(Window window)
    {
        try
        {
            if (!Open.Contains(window)) return;

            // A minimized window is restored before it is brought forward.
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;

            window.Show();
            window.Activate();
            window.Focus();
        }
        catch
        {
        }
    }

    private static void OnClosed(object? sender, EventArgs e)
    {
        if (sender is not Window window) return;

        window.Closed -= OnClosed;
        // Unhooking both handlers removes the static class's hold on the closed window.
        window.PropertyChanged -= OnTitleChanged;
        Open.Remove(window);
        QueueDockMenuRefresh();
    }

    private static void OnTitleChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // PropertyChanged fires for every property; only a title change alters the menu.
        if (e.Property == Window.TitleProperty)
            QueueDockMenuRefresh();
    }

    private static void QueueDockMenuRefresh()
    {
        if (_dockRefreshQueued) return;
        _dockRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before rebuilding, so a change during the rebuild queues another
            // one.
            _dockRefreshQueued = false;
            RefreshDockMenu();
        }, DispatcherPriority.Background);
    }

    private static void RefreshDockMenu()
    {
        try
        {
            var application = Application.Current;
            if (application == null) return;

            var menu = new NativeMenu();
            // With no service provider or no registered host, the menu lists only the windows.
            var lifetime = Program.Services?.GetService<Lifecycle.AppLifetimeHost>();

            if (lifetime != null)
            {
                menu.Items.Add(new NativeMenuItem("Open TeldaNor")
                {
                    Command = lifetime.ShowMainWindowCommand
                });
                menu.Items.Add(new NativeMenuItem("Quick Actions")
                {
                    Command = lifetime.ShowQuickActionsCommand
                });
                menu.Items.Add(new NativeMenuItemSeparator());
            }

            // Builds the items from a copy of the list.
            var windows = Open.ToArray();
            if (windows.Length == 0)
            {
                menu.Add(new NativeMenuItem("No open output windows")
                {
                    IsEnabled = false
                });
            }
            else
            {
                foreach (var window in windows)
                {
                    // A blank title is shown as "Window".
                    var title = string.IsNullOrWhiteSpace(window.Title) ? "Window" : window.Title;
                    var item = new NativeMenuItem(title);
                    // Clicks go through Activate, which ignores a window that has closed since the
                    // menu was built.
                    item.Click += (_, _) => Activate(window);
                    menu.Items.Add(item);
                }
            }

            if (lifetime != null)
            {
                menu.Items.Add(new NativeMenuItemSeparator());
                menu.Items.Add(new NativeMenuItem("Force Quit TeldaNor")
                {
                    Command = lifetime.ForceQuitCommand
                });
            }

            // The whole menu is replaced on each refresh.
            NativeDock.SetMenu(application, menu);
        }
        catch
        {
            // Stay quiet if the platform rejects menu updates.
        }
    }
}
