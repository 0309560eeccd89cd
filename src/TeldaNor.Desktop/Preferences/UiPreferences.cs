using Avalonia.Media;
using ReactiveUI;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Preferences;
using TeldaNor.Desktop.Lifecycle.Hotkeys;

namespace TeldaNor.Desktop.Preferences;

/// <summary>
/// The user's interface preferences, shared app-wide. Pages change a value in memory at once and
/// save it to the settings store separately, so a value shows everywhere before it is written.
/// </summary>
public sealed class UiPreferences : ReactiveObject
{
    private const string TimestampHighlightColorKey = "ui.timestampHighlightColor";
    private const string AdvancedOutputFindKey = "ui.advancedOutputFind";
    private const string AutoAppendScriptExtensionKey = "ui.autoAppendScriptExtension";
    private const string MinimizedViewHotkeyKey = "ui.minimizedViewHotkey";
    private const string LastExecutionTargetKey = "ui.lastExecutionTarget";

    private readonly IAppSettingsStore _store;
    private Color _timestampHighlightColor = HighlightColor.Default;
    private bool _advancedOutputFind;
    private bool _autoAppendScriptExtension;
    private string _minimizedViewHotkey = HotkeyBinding.DefaultGesture;
    private ExecutionTarget _lastExecutionTarget = ExecutionTarget.Local;

    public UiPreferences(IAppSettingsStore store) => _store = store;

    /// <summary>
    /// Notifies, so open run history pages recolour their timestamps when it changes.
    /// </summary>
    public Color TimestampHighlightColor
    {
        get => _timestampHighlightColor;
        set => this.RaiseAndSetIfChanged(ref _timestampHighlightColor, value);
    }

    public bool AdvancedOutputFind
    {
        get => _advancedOutputFind;
        set => this.RaiseAndSetIfChanged(ref _advancedOutputFind, value);
    }

    public bool AutoAppendScriptExtension
    {
        get => _autoAppendScriptExtension;
        set => this.RaiseAndSetIfChanged(ref _autoAppendScriptExtension, value);
    }

    /// <summary>
    /// The gesture string of the global shortcut that toggles the minimized view.
    /// </summary>
    public string MinimizedViewHotkey
    {
        get => _minimizedViewHotkey;
        set => this.RaiseAndSetIfChanged(ref _minimizedViewHotkey, value);
    }

    /// <summary>
    /// Where the last run went, so the run dialog offers the same target next time.
    /// </summary>
    public ExecutionTarget LastExecutionTarget
    {
        get => _lastExecutionTarget;
        private set => this.RaiseAndSetIfChanged(ref _lastExecutionTarget, value);
    }

    /// <summary>
    /// Reads every preference; a value never saved or not readable keeps its default.
    /// </summary>
    public async Task LoadAsync()
    {
        TimestampHighlightColor = HighlightColor.TryParse(await _store.GetAsync(TimestampHighlightColorKey), out var color)
            ? color
            : HighlightColor.Default;
        AdvancedOutputFind = bool.TryParse(await _store.GetAsync(AdvancedOutputFindKey), out var advanced) && advanced;
        AutoAppendScriptExtension = bool.TryParse(await _store.GetAsync(AutoAppendScriptExtensionKey), out var append) && append;
        var hotkey = await _store.GetAsync(MinimizedViewHotkeyKey);
        MinimizedViewHotkey = string.IsNullOrWhiteSpace(hotkey) ? HotkeyBinding.DefaultGesture : hotkey;
        LastExecutionTarget = Enum.TryParse<ExecutionTarget>(await _store.GetAsync(LastExecutionTargetKey), out var target)
            ? target
            : ExecutionTarget.Local;
    }

    public Task SaveTimestampHighlightColorAsync()
        => _store.SetAsync(TimestampHighlightColorKey, HighlightColor.ToHex(TimestampHighlightColor));

    public Task SaveAdvancedOutputFindAsync()
        => _store.SetAsync(AdvancedOutputFindKey, AdvancedOutputFind.ToString());

    public Task SaveAutoAppendScriptExtensionAsync()
        => _store.SetAsync(AutoAppendScriptExtensionKey, AutoAppendScriptExtension.ToString());

    public Task SaveMinimizedViewHotkeyAsync()
        => _store.SetAsync(MinimizedViewHotkeyKey, MinimizedViewHotkey);

    public Task SetLastExecutionTargetAsync(ExecutionTarget target)
    {
        LastExecutionTarget = target;
        return _store.SetAsync(LastExecutionTargetKey, target.ToString());
    }
}
