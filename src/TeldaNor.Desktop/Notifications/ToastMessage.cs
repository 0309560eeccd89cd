using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ReactiveUI;

namespace TeldaNor.Desktop.Notifications;

/// <summary>
/// One notice in the main window's toast host. The card's look follows its kind, and its action
/// button runs the caller's action and then dismisses the notice.
/// </summary>
public sealed class ToastMessage
{
    public ToastMessage(string message, ToastKind kind, string? actionLabel, Action? action, Action<ToastMessage> dismiss)
    {
        Message = message;
        Kind = kind;
        ActionLabel = actionLabel;
        // A label without an action, or an action without a label, gives a plain toast.
        if (actionLabel is not null && action is not null)
        {
            ActionCommand = ReactiveCommand.Create(() =>
            {
                action();
                dismiss(this);
            });
        }
    }

    public string Message { get; }

    public ToastKind Kind { get; }

    public string? ActionLabel { get; }

    public ICommand? ActionCommand { get; }

    public bool HasAction => ActionCommand is not null;

    /// <summary>
    /// The card border carries the kind: red for errors, amber for warnings, green for success and
    /// the accent violet for plain information.
    /// </summary>
    public IBrush BorderBrush => Kind switch
    {
        ToastKind.Error => new ImmutableSolidColorBrush(Color.Parse("#F87171")),
        ToastKind.Warning => new ImmutableSolidColorBrush(Color.Parse("#FBBF24")),
        ToastKind.Success => new ImmutableSolidColorBrush(Color.Parse("#4ADE80")),
        _ => new ImmutableSolidColorBrush(Color.Parse("#6D5AE1")),
    };
}
