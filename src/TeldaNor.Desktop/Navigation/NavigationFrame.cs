using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Desktop.Navigation;

/// <summary>
/// Back history entry. Selection values are data, not ViewModel
/// constructor instructions, so going back can recreate the exact
/// destination from DI without reusing a disposed instance.
/// </summary>
internal sealed record NavigationFrame(
    NavigationDestination Destination,
    CatalogSnapshot Catalog,
    Guid? ScriptId = null,
    string SearchQuery = null,
    NewScriptDraft Draft = null,
    bool ShowParameterSets = false,
    bool ShowRunHistory = false)
{
    /// <summary>
    /// Search text is compared ignoring case, so "Foo" after "foo" counts as the same place. Drafts
    /// count as equal only when they are the same instance.
    /// </summary>
    public bool IsSameAs(NavigationFrame other)
        => Destination == other.Destination
           && Catalog == other.Catalog
           && ScriptId == other.ScriptId
           && string.Equals(
               SearchQuery,
               other.SearchQuery,
               StringComparison.OrdinalIgnoreCase)
           && ReferenceEquals(Draft, other.Draft)
           && ShowParameterSets == other.ShowParameterSets
           && ShowRunHistory == other.ShowRunHistory;
}
