/*
 * Builds search pages: the six services are taken once, and each Create call wraps a fresh
 * ScriptsViewModel, given those services and the query, in a new SearchResultsViewModel.
 */
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// Holds the services of the script list so navigation creates a search page from just the query.
/// </summary>
public sealed class SearchResultsViewModelFactory
{
    /// <summary>
    /// These are passed straight through to each ScriptsViewModel; none of them is called here.
    /// </summary>
    private readonly IScriptService _scriptService;
    private readonly ICatalogService _catalogService;
    private readonly INavigationService _navigation;
    private readonly CatalogSession _catalogSession;
    private readonly IRunPrompt _runPrompt;
    private readonly IToastService _toasts;

    public SearchResultsViewModelFactory(
        IScriptService scriptService,
        ICatalogService catalogService,
        INavigationService navigation,
        CatalogSession catalogSession,
        IRunPrompt runPrompt,
        IToastService toasts)
    {
        _scriptService = scriptService;
        _catalogService = catalogService;
        _navigation = navigation;
        _catalogSession = catalogSession;
        _runPrompt = runPrompt;
        _toasts = toasts;
    }

    /// <summary>
    /// The query reaches both objects: the list gets it as its last argument, and the page puts it
    /// in its subtitle and hides the list's own header.
    /// </summary>
    public SearchResultsViewModel Create(string query)
        => new(query, new ScriptsViewModel(_scriptService, _catalogService, _navigation, _catalogSession,
            _runPrompt, _toasts, query));
}
