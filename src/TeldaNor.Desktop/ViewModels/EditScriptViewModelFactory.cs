/*
 * Builds an EditScriptViewModel for a given script id from services resolved once. Every call
 * creates a fresh view model, which starts loading its script as soon as it is built, so no two
 * editors share selection or unsaved text.
 */
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Preferences;

namespace TeldaNor.Desktop.ViewModels;

public class EditScriptViewModelFactory
{
    private readonly IScriptService _scriptService;
    private readonly ICatalogService _catalogService;
    private readonly IRunPrompt _runPrompt;
    private readonly INavigationService _navigation;
    private readonly UiPreferences _preferences;

    public EditScriptViewModelFactory(
        IScriptService scriptService,
        ICatalogService catalogService,
        IRunPrompt runPrompt,
        INavigationService navigation,
        UiPreferences preferences)
    {
        _scriptService = scriptService;
        _catalogService = catalogService;
        _runPrompt = runPrompt;
        _navigation = navigation;
        _preferences = preferences;
    }
    
    /// <summary>
    /// No instances are cached, so opening the same script twice gives two independent editors.
    /// </summary>
    public EditScriptViewModel Create(Guid scriptId)
    {
        return new EditScriptViewModel(scriptId, _scriptService, _catalogService, _runPrompt, _navigation, _preferences);
    }
}
