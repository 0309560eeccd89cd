using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// Base of every page view model, so navigation can hold any page as one type; the navigation
/// service disposes a page that is IDisposable when it leaves.
/// </summary>
public abstract class ViewModelBase : ReactiveObject
{
    /// <summary>
    /// Awaits a load that a constructor or a message starts and cannot await, and hands its
    /// failure to <paramref name="onError"/>, so the page tells of it instead of looking empty.
    /// </summary>
    protected static async Task ObserveAsync(Task load, Action<Exception> onError)
    {
        try
        {
            await load;
        }
        catch (Exception ex)
        {
            onError(ex);
        }
    }
}
