/*
 * Defines a toast notification contract: an observable list of current toasts, plus calls to show
 * a new toast or dismiss one.
 */
using System;
using System.Collections.ObjectModel;

namespace TeldaNor.Desktop.Notifications;

public enum ToastKind { Info, Error, Success, Warning }

public interface IToastService
{
    ObservableCollection<ToastMessage> Items { get; }
    void Show(string message, ToastKind kind = ToastKind.Info,
              string? actionLabel = null, Action? action = null);
    void Dismiss(ToastMessage toast);
}
