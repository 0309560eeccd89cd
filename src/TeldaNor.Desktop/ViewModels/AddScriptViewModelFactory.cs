/*
 * Keeps the five services AddScriptViewModel needs, so callers pass only an optional draft. Each
 * Create call builds a new view model over the same service instances, and each one starts its own
 * catalog load.
 */
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Preferences;

namespace TeldaNor.Desktop.ViewModels;

public sealed class AddScriptViewModelFactory
{
    private readonly IScriptService _scriptService;
    private readonly ICatalogService _catalogService;
    private readonly CatalogSession _catalogSession;
    private readonly INavigationService _navigation;
    private readonly UiPreferences _preferences;

    public AddScriptViewModelFactory(
        IScriptService scriptService,
        ICatalogService catalogService,
        CatalogSession catalogSession,
        INavigationService navigation,
        UiPreferences preferences)
    {
        _scriptService = scriptService;
        _catalogService = catalogService;
        _catalogSession = catalogSession;
        _navigation = navigation;
        _preferences = preferences;
    }

    /// <summary>
    /// Without a draft, the form starts empty, and its library and notebook come from the session,
    /// then the defaults.
    /// </summary>
    public AddScriptViewModel Create(NewScriptDraft? draft = null) =>
        new(_scriptService, _catalogService, _catalogSession, _navigation, _preferences, draft);
}
