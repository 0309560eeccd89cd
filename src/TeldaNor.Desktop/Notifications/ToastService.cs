using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace TeldaNor.Desktop.Notifications;

/// <summary>
/// Keeps the toasts the main window shows. Callers may be on background threads (cloud sync,
/// schedules), while Items is bound to the UI, so every change is made on the UI thread.
/// </summary>
public sealed class ToastService : IToastService
{
    /// <summary>
    /// A toast leaves by itself after this time; one with an action stays longer so it can still be
    /// used.
    /// </summary>
    private static readonly TimeSpan PlainLifetime = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ActionLifetime = TimeSpan.FromSeconds(10);

    public ObservableCollection<ToastMessage> Items { get; } = new();

    public void Show(string message, ToastKind kind = ToastKind.Info,
                     string? actionLabel = null, Action? action = null)
    {
        OnUiThread(() =>
        {
            var toast = new ToastMessage(message, kind, actionLabel, action, Dismiss);
            Items.Add(toast);
            DispatcherTimer.RunOnce(() => Dismiss(toast), toast.HasAction ? ActionLifetime : PlainLifetime);
        });
    }

    /// <summary>
    /// Dismissing a toast that is already gone does nothing, so the timer and the close button can
    /// both reach it.
    /// </summary>
    public void Dismiss(ToastMessage toast)
        => OnUiThread(() => Items.Remove(toast));

    private static void OnUiThread(Action change)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            change();
        }
        else
        {
            Dispatcher.UIThread.Post(change);
        }
    }
}
