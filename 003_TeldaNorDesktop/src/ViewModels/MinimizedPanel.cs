using TeldaNor.Core.Models;
using TeldaNor.Desktop.Notifications;
using TeldaNor.Data;
using TeldaNor.Services;
using TeldaNor.Services.Teams;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// Identifies the collapsible panels that can be minimized.
/// </summary>
public enum MinimizedPanel { Browse, RunOptions, Output, QuickRun }
