/*
 * Builds schedule editor view models: it keeps the four services received at construction and
 * passes those same references, plus the caller's optional schedule id, into each new
 * ScheduleEditorViewModel.
 */
using TeldaNor.Core.Scheduling;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// Builds <see cref="ScheduleEditorViewModel"/> instances, passing along the schedule, script,
/// navigation and toast services.
/// </summary>
public sealed class ScheduleEditorViewModelFactory
{
    private readonly IScheduleService _schedules;
    private readonly IScriptService _scripts;
    private readonly INavigationService _navigation;
    private readonly IToastService _toasts;

    public ScheduleEditorViewModelFactory(
        IScheduleService schedules,
        IScriptService scripts,
        INavigationService navigation,
        IToastService toasts)
    {
        _schedules = schedules;
        _scripts = scripts;
        _navigation = navigation;
        _toasts = toasts;
    }

    /// <summary>
    /// A null scheduleId is forwarded as-is; the factory itself never checks or resolves it.
    /// </summary>
    public ScheduleEditorViewModel Create(Guid? scheduleId)
        => new(_schedules, _scripts, _navigation, _toasts, scheduleId);
}
