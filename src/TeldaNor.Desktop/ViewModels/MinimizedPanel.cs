namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// Identifies the collapsible panels that can be minimized.
/// </summary>
public enum MinimizedPanel { Browse, RunOptions, Output, QuickRun }
