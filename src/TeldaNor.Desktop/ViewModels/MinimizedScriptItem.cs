/*
 * Wraps a script overview for display in a selectable list, forwarding its name and location and
 * holding a selection flag that raises change notifications.
 */
using TeldaNor.Core.Scripts;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public sealed class MinimizedScriptItem : ReactiveObject
{
    private bool _isSelected;

    public MinimizedScriptItem(ScriptOverview script)
    {
        Script = script;
    }
    
    public ScriptOverview Script { get; }
    public string Name => Script.Name;
    /// <summary>
    /// Shows the last-activity text when it has any non-space content, otherwise falls back to the
    /// location text.
    /// </summary>
    public string? Subtitle => string.IsNullOrWhiteSpace(Script.LastActivityDisplay)
        ? Script.LocationDisplay
        : Script.LastActivityDisplay;
    public string LocationDisplay => Script.LocationDisplay;
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
