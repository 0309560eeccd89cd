/*
 * Builds script pages: the constructor takes the seven services once, and each Create call hands
 * those same instances, with the script id and the two panel flags, to a new ScriptViewModel.
 */
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// Holds the shared services so navigation creates a script page from just the script id and
/// which bottom panels start open.
/// </summary>
public sealed class ScriptViewModelFactory
{
    /// <summary>
    /// These are kept only to be passed on; the factory calls none of these services itself.
    /// </summary>
    private readonly IScriptService _scriptService;
    private readonly ICatalogService _catalogService;
    private readonly IRunPrompt _runPrompt;
    private readonly ScriptRunHistoryViewModelFactory _historyFactory;
    private readonly ScriptParameterSetsViewModelFactory _parameterSetsFactory;
    private readonly INavigationService _navigation;
    private readonly IToastService _toasts;

    public ScriptViewModelFactory(
        IScriptService scriptService,
        ICatalogService catalogService,
        IRunPrompt runPrompt,
        ScriptRunHistoryViewModelFactory historyFactory,
        ScriptParameterSetsViewModelFactory parameterSetsFactory,
        INavigationService navigation,
        IToastService toasts)
    {
        _scriptService = scriptService;
        _catalogService = catalogService;
        _runPrompt = runPrompt;
        _historyFactory = historyFactory;
        _parameterSetsFactory = parameterSetsFactory;
        _navigation = navigation;
        _toasts = toasts;
    }

    /// <summary>
    /// Returns a new page on each call, never a cached one; the two flags go last to the
    /// constructor, after the services, with parameter sets before run history.
    /// </summary>
    public ScriptViewModel Create(Guid scriptId, bool showParameterSets, bool showRunHistory)
        => new(scriptId, _scriptService, _catalogService, _runPrompt, _historyFactory, _parameterSetsFactory,
            _navigation, _toasts, showParameterSets, showRunHistory);
}
