/*
 * Holds the services a parameter sets view model needs, so callers supply only a script id and
 * view mode; each Create call returns a new model that starts loading immediately.
 */
using System;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;

namespace TeldaNor.Desktop.ViewModels;

public sealed class ScriptParameterSetsViewModelFactory
{
    private readonly IScriptService _scriptService;
    private readonly INavigationService _navigation;
    private readonly IToastService _toasts;

    public ScriptParameterSetsViewModelFactory(
        IScriptService scriptService,
        INavigationService navigation,
        IToastService toasts)
    {
        _scriptService = scriptService;
        _navigation = navigation;
        _toasts = toasts;
    }

    /// <summary>
    /// Every created model shares these service instances.
    /// </summary>
    public ScriptParameterSetsViewModel Create(Guid scriptId, bool isFullView)
        => new(scriptId, _scriptService, _navigation, _toasts, isFullView);
}
