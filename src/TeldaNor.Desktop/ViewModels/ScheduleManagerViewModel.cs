/*
 * Backs a screen that lists schedules, draws the selected schedule's ordered steps as a flow,
 * lists its recent runs and runs commands against it. LoadAsync refills Schedules from the
 * schedule service and picks a selection. Assigning Selected starts LoadSelectionAsync without
 * awaiting it, and that method clears and refills FlowNodes and RecentRuns. Delete, run-now and
 * enable toggling each call the service and then LoadAsync again, so the list and selection are
 * refreshed after every change.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using TeldaNor.Core.Scheduling;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public sealed class ScheduleManagerViewModel : ViewModelBase
{
    private readonly IScheduleService _schedules;
    private readonly IScriptService _scripts;
    private readonly INavigationService _navigation;
    private readonly IToastService _toasts;
    private ScheduleListItem? _selected;
    private bool _isBusy;
    private string _statusMessage = string.Empty;
    private bool _isError;
    private string _diagramTitle = "Select a schedule";
    private string _diagramSubtitle = "Ordered script steps and the conditions between them.";

    /// <summary>
    /// These flags read the collections directly, and editing an ObservableCollection does not
    /// raise them, so LoadAsync and NotifyRunCollectionsChanged raise them by hand after each
    /// refill.
    /// </summary>
    public bool HasSchedules => Schedules.Count > 0;
    public bool HasNoSchedules => Schedules.Count == 0;
    public bool HasSelection => Selected is not null;
    public bool HasFlow => FlowNodes.Count > 0;
    public bool HasRuns => RecentRuns.Count > 0;
    public bool HasNoRuns => RecentRuns.Count == 0;

    public ScheduleListItem? Selected
    {
        get => _selected;
        set
        {
            // Every assignment starts a new LoadSelectionAsync that is not awaited, even when the
            // value is unchanged; service failures are caught inside it, and overlapping loads are
            // told apart by its id checks.
            this.RaiseAndSetIfChanged(ref _selected, value);
            this.RaisePropertyChanged(nameof(HasSelection));
            _ = LoadSelectionAsync();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public bool IsError
    {
        get => _isError;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isError, value);
            // HasSuccessMessage depends on StatusMessage as well but is raised only here, so
            // ClearStatus and SetError set StatusMessage before IsError to keep it current.
            this.RaisePropertyChanged(nameof(HasSuccessMessage));
        }
    }

    public bool HasSuccessMessage => !string.IsNullOrWhiteSpace(StatusMessage) && !IsError;

    public string DiagramTitle
    {
        get => _diagramTitle;
        private set => this.RaiseAndSetIfChanged(ref _diagramTitle, value);
    }

    public string DiagramSubtitle
    {
        get => _diagramSubtitle;
        private set => this.RaiseAndSetIfChanged(ref _diagramSubtitle, value);
    }

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> CreateCommand { get; }
    public ReactiveCommand<Unit, Unit> EditCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
    public ReactiveCommand<Unit, Unit> RunNowCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleEnabledCommand { get; }
    public ReactiveCommand<ScheduleRunListItem, Unit> ToggleRunExpandedCommand { get; }

    public ObservableCollection<ScheduleListItem> Schedules { get; } = [];
    public ObservableCollection<ScheduleFlowNode> FlowNodes { get; } = [];
    public ObservableCollection<ScheduleRunListItem> RecentRuns { get; } = [];

    public ScheduleManagerViewModel(
        IScheduleService schedules,
        IScriptService scripts,
        INavigationService navigation,
        IToastService toasts)
    {
        _schedules = schedules;
        _scripts = scripts;
        _navigation = navigation;
        _toasts = toasts;

        RefreshCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        CreateCommand = ReactiveCommand.Create(() => _navigation.NavigateToScheduleEditor(null));
        // Edit, Delete, RunNow and ToggleEnabled can execute only while HasSelection is true;
        // WhenAnyValue sees it change through the notification raised in the Selected setter.
        EditCommand = ReactiveCommand.Create(
            () =>
            {
                if (Selected is not null)
                    _navigation.NavigateToScheduleEditor(Selected.Id);
            },
            this.WhenAnyValue(vm => vm.HasSelection));
        DeleteCommand = ReactiveCommand.CreateFromTask(
            DeleteAsync,
            this.WhenAnyValue(vm => vm.HasSelection));
        RunNowCommand = ReactiveCommand.CreateFromTask(
            RunNowAsync,
            this.WhenAnyValue(vm => vm.HasSelection));
        ToggleEnabledCommand = ReactiveCommand.CreateFromTask(
            ToggleEnabledAsync,
            this.WhenAnyValue(vm => vm.HasSelection));
        ToggleRunExpandedCommand = ReactiveCommand.Create<ScheduleRunListItem>(item => item.ToggleExpanded());

        // Starts loading in the constructor without awaiting, so the view opens before the list
        // arrives; a failed load shows as the status message.
        _ = ObserveAsync(LoadAsync(), ex => SetError(ex.Message));
    }

    private async Task LoadAsync()
    {
        // The id is kept rather than the item, because the rebuilt list holds new ScheduleListItem
        // objects, so the old selection can only be matched by id.
        var selectedId = Selected?.Id;
        var overviews = await _schedules.ListOverviewsAsync();
        Schedules.Clear();
        foreach (var overview in overviews)
            Schedules.Add(new ScheduleListItem(overview));

        this.RaisePropertyChanged(nameof(HasSchedules));
        this.RaisePropertyChanged(nameof(HasNoSchedules));

        // If schedule 7 was selected and still exists, the new item with Id 7 is chosen; if it is
        // gone, the first item is taken; if the list is empty, Selected becomes null.
        var toSelect = selectedId is { } id
            ? Schedules.FirstOrDefault(item => item.Id == id)
            : null;
        toSelect ??= Schedules.FirstOrDefault();
        // This starts LoadSelectionAsync but does not wait for it, so LoadAsync returns before the
        // flow and runs are filled.
        Selected = toSelect;
    }

    private async Task LoadSelectionAsync()
    {
        // Clearing first keeps the previous schedule's diagram and runs from staying visible while
        // the new ones load or after a failure.
        FlowNodes.Clear();
        RecentRuns.Clear();
        NotifyRunCollectionsChanged();

        if (Selected is null)
        {
            DiagramTitle = "Select a schedule";
            DiagramSubtitle = "Ordered script steps and the conditions between them.";
            return;
        }

        var id = Selected.Id;
        try
        {
            var schedule = await _schedules.GetAsync(id);
            // Selected may change during the await; comparing ids drops results for a schedule
            // that is no longer selected, so a slower earlier load cannot overwrite a newer one.
            if (schedule is null || Selected?.Id != id)
                return;

            DiagramTitle = schedule.Name;
            DiagramSubtitle = SchedulePlanner.Summarize(schedule);

            var scripts = await _scripts.ListScriptsAsync();
            // Duplicate script ids would make ToDictionary throw, which lands in the catch below.
            var names = scripts.ToDictionary(script => script.Id, script => script.Name);
            if (Selected?.Id != id)
                return;

            // Order 0 is the first node and has no condition; each later node shows the condition
            // summary for reaching it.
            foreach (var step in schedule.Steps.OrderBy(item => item.Order))
            {
                // For a step with an empty label, a script named "Backup" and pinned version 3,
                // the title is "Backup" and the subtitle "Backup · v3"; without a pin it reads
                // "current".
                var scriptName = names.TryGetValue(step.ScriptId, out var name) ? name : "Missing script";
                var title = string.IsNullOrWhiteSpace(step.Label) ? scriptName : step.Label!;
                var versionText = step.PinVersionNumber is { } pinned ? $"v{pinned}" : "current";
                FlowNodes.Add(new ScheduleFlowNode(
                    step.Order,
                    title,
                    $"{scriptName} · {versionText}",
                    step.Order == 0 ? null : ScheduleConditionDisplay.Summarize(step),
                    isFirst: step.Order == 0));
            }

            // Runs are requested with a limit of 20, and the name lookup is passed on so run items
            // can show script names.
            var runs = await _schedules.ListRunsAsync(id, 20);
            if (Selected?.Id != id)
                return;

            foreach (var run in runs)
                RecentRuns.Add(new ScheduleRunListItem(run, names));
        }
        catch (Exception ex)
        {
            SetError($"Could not load schedule history: {ex.Message}");
        }
        finally
        {
            // Raising here keeps the flags in line with the collections after an early return or a
            // failure too.
            NotifyRunCollectionsChanged();
        }
    }

    private void NotifyRunCollectionsChanged()
    {
        this.RaisePropertyChanged(nameof(HasFlow));
        this.RaisePropertyChanged(nameof(HasRuns));
        this.RaisePropertyChanged(nameof(HasNoRuns));
    }

    private async Task DeleteAsync()
    {
        if (Selected is null)
            return;

        var confirmed = await MessageBox.ConfirmAsync(
            "Delete schedule?",
            $"Delete “{Selected.Name}”? Past schedule runs will be removed.",
            "Delete");
        if (!confirmed)
            return;

        await _schedules.DeleteAsync(Selected.Id);
        _toasts.Show($"Deleted schedule “{Selected.Name}”", ToastKind.Info);
        // The reload cannot find the deleted id, so it falls back to the first schedule.
        await LoadAsync();
    }

    private async Task RunNowAsync()
    {
        // IsBusy guards against a second run starting while one is still awaited.
        if (Selected is null || IsBusy)
            return;

        IsBusy = true;
        ClearStatus();
        try
        {
            // The name is taken before the run, since another schedule may be selected while it
            // is awaited, and LoadAsync can replace Selected.
            var name = Selected.Name;
            var run = await _schedules.RunNowAsync(Selected.Id);
            var message = run.Status switch
            {
                ScheduleRunStatus.Succeeded => $"“{name}” finished successfully",
                ScheduleRunStatus.Stopped => $"“{name}” stopped on a condition",
                ScheduleRunStatus.Cancelled => $"“{name}” was cancelled",
                _ => $"“{name}” ended with {run.Status}",
            };
            // Only Succeeded earns a success toast; Stopped, Cancelled and every other status give
            // a warning.
            var kind = run.Status == ScheduleRunStatus.Succeeded ? ToastKind.Success : ToastKind.Warning;
            _toasts.Show(message, kind);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // A failure is shown both in the status line and as an error toast.
            SetError(ex.Message);
            _toasts.Show(ex.Message, ToastKind.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ToggleEnabledAsync()
    {
        if (Selected is null)
            return;

        // The new state inverts the list item's Enabled flag from the last load; the reload
        // afterwards brings the item up to date.
        var enable = !Selected.Enabled;
        await _schedules.SetEnabledAsync(Selected.Id, enable);
        _toasts.Show(
            enable ? $"Enabled “{Selected.Name}”" : $"Paused “{Selected.Name}”",
            ToastKind.Info);
        await LoadAsync();
    }

    private void ClearStatus()
    {
        StatusMessage = string.Empty;
        IsError = false;
    }

    private void SetError(string message)
    {
        StatusMessage = message;
        IsError = true;
    }
}
