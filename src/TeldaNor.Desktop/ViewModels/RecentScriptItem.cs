/*
 * Wraps one ScriptOverview as a row in the recent-scripts list, exposing read-only display text
 * derived from it, and IsSelected as the only mutable state, which raises change notifications.
 */
using ReactiveUI;
using TeldaNor.Core.Scripts;

namespace TeldaNor.Desktop.ViewModels;

public class RecentScriptItem : ReactiveObject
{
    private bool _isSelected;

    public RecentScriptItem(ScriptOverview script)
    {
        Script = script;
    }

    public ScriptOverview Script { get; }

    public string Name => Script.Name;
    public string TypeDisplay => Script.Type.ToString();
    public string TagsDisplay => Script.TagsDisplay;
    /// <summary>
    /// Null tags count as none, because the null comparison is false.
    /// </summary>
    public bool HasTags => Script.Tags?.Count > 0;
    public string ActivityDisplay => Script.LastActivityDisplay;
    public string Description => string.IsNullOrWhiteSpace(Script.Description) ? "No description." : Script.Description;
    /// <summary>
    /// For example, "Ops / Shared / Backups".
    /// </summary>
    public string LocationDisplay => $"{Script.TeamName} / {Script.LibraryName} / {Script.NotebookName}";

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
