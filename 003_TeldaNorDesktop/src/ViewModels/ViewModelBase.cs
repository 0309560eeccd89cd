using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// Base of every page view model, so navigation can hold any page as one type; the navigation
/// service disposes a page that is IDisposable when it leaves.
/// </summary>
public abstract class ViewModelBase : ReactiveObject
{
}
