using TeldaNor.Core.Catalog;

namespace TeldaNor.Desktop.Catalog;

/// <summary>
/// The one place catalog and script services report edits; cloud sync listens to Changed and
/// pushes after its debounce.
/// </summary>
public sealed class CatalogChangeHub : ICatalogChangeNotifier
{
    public event Action? Changed;

    public void NotifyChanged() => Changed?.Invoke();
}
