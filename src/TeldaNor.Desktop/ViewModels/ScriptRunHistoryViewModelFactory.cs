/*
 * Holds the services and the single UiPreferences instance that every run history view model
 * shares, so callers supply only a script id and view mode. Each created model subscribes to those
 * preferences and starts loading at once, so callers must dispose it.
 */
using System;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;
using TeldaNor.Desktop.Preferences;

namespace TeldaNor.Desktop.ViewModels;

public sealed class ScriptRunHistoryViewModelFactory
{
    private readonly IScriptService _scriptService;
    private readonly INavigationService _navigation;
    private readonly UiPreferences _preferences;
    private readonly IToastService _toasts;

    public ScriptRunHistoryViewModelFactory(
        IScriptService scriptService,
        INavigationService navigation,
        UiPreferences preferences,
        IToastService toasts)
    {
        _scriptService = scriptService;
        _navigation = navigation;
        _preferences = preferences;
        _toasts = toasts;
    }

    /// <summary>
    /// Returns a new model on every call; models are never reused.
    /// </summary>
    public ScriptRunHistoryViewModel Create(Guid scriptId, bool isFullView)
        => new(scriptId, _scriptService, _navigation, _preferences, _toasts, isFullView);
}
