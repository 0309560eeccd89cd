/*
 * Backs the screen that creates or edits a schedule: a trigger (interval, daily, weekly or
 * one-shot), the weekday flags and an ordered list of script steps, each step with an entry
 * condition. The constructor starts InitializeAsync, which loads the script choices and, when an
 * id is given, fills every field from the stored schedule. Most setters and every step change call
 * RefreshPreview, so PreviewNodes is rebuilt from Steps after each edit. Adding, removing or
 * moving a step goes through RenumberFirstFlags, which rebuilds the step items so that exactly the
 * item at index 0 is built as first. SaveAsync turns the fields and steps into one
 * SaveScheduleRequest and navigates back to the manager on success.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Scheduling;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public sealed class ScheduleEditorViewModel : ViewModelBase
{
    private readonly IScheduleService _schedules;
    private readonly IScriptService _scripts;
    private readonly INavigationService _navigation;
    private readonly IToastService _toasts;
    /// <summary>
    /// Null means a new schedule; a value makes InitializeAsync load that schedule and SaveAsync
    /// send it as the request Id.
    /// </summary>
    private readonly Guid? _scheduleId;
    private string _title = "New schedule";
    private string _name = string.Empty;
    private string _description = string.Empty;
    private bool _enabled = true;
    private ScheduleTriggerOption _selectedTrigger;
    private int _intervalMinutes = 15;
    private TimeSpan _timeOfDay = new(9, 0, 0);
    /// <summary>
    /// Defaults a one-shot run to one hour after the editor is created, in local time.
    /// </summary>
    private DateTimeOffset _onceAt = DateTimeOffset.Now.AddHours(1);
    /// <summary>
    /// New schedules start on Monday to Friday; Saturday and Sunday start unchecked.
    /// </summary>
    private bool _monday = true;
    private bool _tuesday = true;
    private bool _wednesday = true;
    private bool _thursday = true;
    private bool _friday = true;
    private bool _saturday;
    private bool _sunday;
    private bool _isBusy;
    private string _statusMessage = string.Empty;
    private bool _isError;
    /// <summary>
    /// Empty until InitializeAsync finishes; every step item gets this list, so steps created
    /// before loading ends have no scripts to pick from.
    /// </summary>
    private IReadOnlyList<ScheduleScriptOption> _scriptOptions = [];
    /// <summary>
    /// Holds one option per value of ScheduleConditionKind, built once and shared by every step
    /// item.
    /// </summary>
    private readonly IReadOnlyList<ScheduleConditionOption> _conditionOptions = Enum.GetValues<ScheduleConditionKind>()
        .Select(kind => new ScheduleConditionOption(kind)).ToArray();

    public ObservableCollection<ScheduleEditorStepItem> Steps { get; } = [];
    public ObservableCollection<ScheduleFlowNode> PreviewNodes { get; } = [];
    public IReadOnlyList<ScheduleTriggerOption> TriggerOptions { get; } = new[]
    {
        new ScheduleTriggerOption(ScheduleTriggerKind.Interval, "Interval"),
        new ScheduleTriggerOption(ScheduleTriggerKind.Daily, "Daily"),
        new ScheduleTriggerOption(ScheduleTriggerKind.Weekly, "Weekly"),
        new ScheduleTriggerOption(ScheduleTriggerKind.Once, "One-shot")
    };

    public ScheduleEditorViewModel(IScheduleService schedules, IScriptService scripts,
        INavigationService navigation, IToastService toasts, Guid? scheduleId)
    {
        _schedules = schedules;
        _scripts = scripts;
        _navigation = navigation;
        _toasts = toasts;
        _scheduleId = scheduleId;
        // Defaults the trigger to Interval, the first entry of TriggerOptions.
        _selectedTrigger = TriggerOptions[0];

        AddStepCommand = ReactiveCommand.Create(AddStep);
        RemoveStepCommand = ReactiveCommand.Create<ScheduleEditorStepItem>(RemoveStep);
        MoveUpCommand = ReactiveCommand.Create<ScheduleEditorStepItem>(MoveUp);
        MoveDownCommand = ReactiveCommand.Create<ScheduleEditorStepItem>(MoveDown);
        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync);
        CancelCommand = ReactiveCommand.Create(() => _navigation.NavigateTo<ScheduleManagerViewModel>());

        // Loading runs without being awaited here; the callback routes an exception's message to
        // SetError so the status area shows it.
        _ = ObserveAsync(InitializeAsync(), ex => SetError(ex.Message));
    }

    public string Title { get => _title; private set => this.RaiseAndSetIfChanged(ref _title, value); }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public string Description
    {
        get => _description;
        set => this.RaiseAndSetIfChanged(ref _description, value);
    }

    public bool Enabled
    {
        get => _enabled;
        set => this.RaiseAndSetIfChanged(ref _enabled, value);
    }

    public ScheduleTriggerOption SelectedTrigger
    {
        get => _selectedTrigger;
        set
        {
            // The Is* flags and ShowsTimeOfDay are computed from the trigger and have no setters,
            // so they must be raised by hand here for the bound panels to switch.
            this.RaiseAndSetIfChanged(ref _selectedTrigger, value);
            this.RaisePropertyChanged(nameof(IsInterval));
            this.RaisePropertyChanged(nameof(IsDaily));
            this.RaisePropertyChanged(nameof(IsWeekly));
            this.RaisePropertyChanged(nameof(IsOnce));
            this.RaisePropertyChanged(nameof(ShowsTimeOfDay));
            RefreshPreview();
        }
    }

    public bool IsInterval => SelectedTrigger.Kind == ScheduleTriggerKind.Interval;
    public bool IsDaily => SelectedTrigger.Kind == ScheduleTriggerKind.Daily;
    public bool IsWeekly => SelectedTrigger.Kind == ScheduleTriggerKind.Weekly;
    public bool IsOnce => SelectedTrigger.Kind == ScheduleTriggerKind.Once;
    public bool ShowsTimeOfDay => IsDaily || IsWeekly;

    public int IntervalMinutes
    {
        get => _intervalMinutes;
        set
        {
            this.RaiseAndSetIfChanged(ref _intervalMinutes, value);
            RefreshPreview();
        }
    }

    public TimeSpan TimeOfDay
    {
        get => _timeOfDay;
        set
        {
            this.RaiseAndSetIfChanged(ref _timeOfDay, value);
            RefreshPreview();
        }
    }

    public DateTimeOffset OnceAt
    {
        get => _onceAt;
        set
        {
            this.RaiseAndSetIfChanged(ref _onceAt, value);
            // OnceDate and OnceTime both read OnceAt, so they are raised with it; otherwise the
            // date and time pickers would keep showing old values.
            this.RaisePropertyChanged(nameof(OnceDate));
            this.RaisePropertyChanged(nameof(OnceTime));
            RefreshPreview();
        }
    }

    public DateTime? OnceDate
    {
        // Shows only the local calendar date part of OnceAt; the time part is handled by OnceTime.
        get => OnceAt.LocalDateTime.Date;
        set
        {
            // A cleared date picker sends null, which is ignored so OnceAt keeps its last value.
            if (value is null)
            {
                return;
            }
            // Keeps the current time of day: with OnceAt at 14:15 local, picking a new date gives
            // that date at 14:15.
            var local = value.Value.Date + OnceTime;
            // Marking the value as Local makes the offset that of the machine's time zone for that
            // date.
            OnceAt = new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local));
        }
    }

    public TimeSpan OnceTime
    {
        get => OnceAt.LocalDateTime.TimeOfDay;
        set
        {
            // Joins the new time with the date part of the current OnceAt, so changing 14:15 to
            // 08:00 keeps the date and moves only the hour.
            var date = OnceDate ?? DateTime.Today;
            var local = date + value;
            OnceAt = new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local));
        }
    }

    public bool Monday
    {
        get => _monday;
        set
        {
            this.RaiseAndSetIfChanged(ref _monday, value);
            RefreshPreview();
        }
    }

    public bool Tuesday
    {
        get => _tuesday;
        set
        {
            this.RaiseAndSetIfChanged(ref _tuesday, value);
            RefreshPreview();
        }
    }

    public bool Wednesday
    {
        get => _wednesday;
        set
        {
            this.RaiseAndSetIfChanged(ref _wednesday, value);
            RefreshPreview();
        }
    }

    public bool Thursday
    {
        get => _thursday;
        set
        {
            this.RaiseAndSetIfChanged(ref _thursday, value);
            RefreshPreview();
        }
    }

    public bool Friday
    {
        get => _friday;
        set
        {
            this.RaiseAndSetIfChanged(ref _friday, value);
            RefreshPreview();
        }
    }

    public bool Saturday
    {
        get => _saturday;
        set
        {
            this.RaiseAndSetIfChanged(ref _saturday, value);
            RefreshPreview();
        }
    }

    public bool Sunday
    {
        get => _sunday;
        set
        {
            this.RaiseAndSetIfChanged(ref _sunday, value);
            RefreshPreview();
        }
    }

    public bool IsBusy { get => _isBusy; private set => this.RaiseAndSetIfChanged(ref _isBusy, value); }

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
            // HasSuccessMessage depends on both StatusMessage and IsError; ClearStatus and
            // SetError set the message first, so this notification is seen with the new message in
            // place.
            this.RaisePropertyChanged(nameof(HasSuccessMessage));
        }
    }

    public bool HasSuccessMessage => !string.IsNullOrWhiteSpace(StatusMessage) && !IsError;
    /// <summary>
    /// Computed from the collection, so every method that changes the step count raises it by hand;
    /// moves do not change the count and skip it.
    /// </summary>
    public bool HasSteps => Steps.Count > 0;

    public ReactiveCommand<Unit, Unit> AddStepCommand { get; }
    public ReactiveCommand<ScheduleEditorStepItem, Unit> RemoveStepCommand { get; }
    public ReactiveCommand<ScheduleEditorStepItem, Unit> MoveUpCommand { get; }
    public ReactiveCommand<ScheduleEditorStepItem, Unit> MoveDownCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    private async Task InitializeAsync()
    {
        // Lists scripts with all three arguments null, then orders them by name for the step
        // pickers.
        var scripts = await _scripts.ListScriptsAsync(null, null, null);
        _scriptOptions = scripts
            .OrderBy(script => script.Name)
            .Select(script => new ScheduleScriptOption(script))
            .ToArray();

        if (_scheduleId is { } id)
        {
            var schedule = await _schedules.GetAsync(id);
            // A missing schedule leaves the form at its defaults, shows an error and returns
            // before the preview is built.
            if (schedule is null)
            {
                SetError("Schedule not found.");
                return;
            }
            Title = "Edit schedule";
            Name = schedule.Name;
            Description = schedule.Description ?? string.Empty;
            Enabled = schedule.Enabled;
            // First throws InvalidOperationException if the stored trigger kind has no entry in
            // TriggerOptions; that exception reaches the constructor's error callback.
            SelectedTrigger = TriggerOptions.First(option => option.Kind == schedule.TriggerKind);
            // Falls back to 15 minutes when the stored schedule has no interval, the same as the
            // field default.
            IntervalMinutes = schedule.IntervalMinutes ?? 15;
            if (schedule.TimeOfDayMinutes is { } minutes)
            {
                // The stored value counts minutes since midnight, so 570 becomes 09:30.
                TimeOfDay = TimeSpan.FromMinutes(minutes);
            }
            if (schedule.OnceAtUtc is { } onceAt)
            {
                // The stored instant is treated as UTC and shown as local time in the picker.
                OnceAt = new DateTimeOffset(DateTime.SpecifyKind(onceAt, DateTimeKind.Utc).ToLocalTime());
            }
            // A missing mask is passed as 0; each day setter also refreshes the preview.
            ApplyDaysMask(schedule.DaysOfWeekMask ?? 0);
            // Steps are loaded in stored Order, and only the first loaded one is built with
            // isFirst set.
            foreach (var step in schedule.Steps.OrderBy(item => item.Order))
            {
                Steps.Add(CreateStep(new SaveScheduleStepRequest
                {
                    Id = step.Id,
                    ScriptId = step.ScriptId,
                    PinVersionNumber = step.PinVersionNumber,
                    Label = step.Label,
                    Environment = ScheduleEnvironment.Deserialize(step.EnvironmentJson),
                    EntryConditionKind = step.EntryConditionKind,
                    EntryConditionExitCode = step.EntryConditionExitCode,
                    EntryConditionText = step.EntryConditionText
                }, isFirst: Steps.Count == 0));
                // Items built here do not pass through RenumberFirstFlags, so each one is attached
                // here to make its edits refresh the preview.
                AttachStep(Steps[^1]);
            }
        }
        else if (_scriptOptions.Count > 0)
        {
            AddStep();
        }

        this.RaisePropertyChanged(nameof(HasSteps));
        RefreshPreview();
    }

    private void AddStep()
    {
        // The step is not attached here; RenumberFirstFlags, called next, rebuilds and attaches
        // every item, this one included.
        var step = CreateStep(null, isFirst: Steps.Count == 0);
        // Preselects the first script by name, or null when there are none.
        step.SelectedScript = _scriptOptions.FirstOrDefault();
        Steps.Add(step);
        RenumberFirstFlags();
        this.RaisePropertyChanged(nameof(HasSteps));
        RefreshPreview();
    }

    /// <summary>
    /// Every step gets the same script and condition lists, plus a callback that loads parameter
    /// sets for one script id.
    /// </summary>
    private ScheduleEditorStepItem CreateStep(SaveScheduleStepRequest? existing, bool isFirst) =>
        new(_scriptOptions, _conditionOptions, LoadParameterSetsAsync, existing, isFirst);

    private Task<IReadOnlyList<ScriptParameterSet>> LoadParameterSetsAsync(Guid scriptId) =>
        _scripts.ListParameterSetsAsync(scriptId);

    private void AttachStep(ScheduleEditorStepItem step) =>
        step.StepChanged += (_, _) => RefreshPreview();

    /// <summary>
    /// After the removal the next step becomes first, and RenumberFirstFlags rebuilds it with its
    /// condition forced to Always.
    /// </summary>
    private void RemoveStep(ScheduleEditorStepItem step)
    {
        Steps.Remove(step);
        RenumberFirstFlags();
        this.RaisePropertyChanged(nameof(HasSteps));
        RefreshPreview();
    }

    private void MoveUp(ScheduleEditorStepItem step)
    {
        var index = Steps.IndexOf(step);
        // Does nothing for the top step (index 0) or for an item not in the list (index -1).
        if (index <= 0)
        {
            return;
        }
        Steps.Move(index, index - 1);
        RenumberFirstFlags();
        RefreshPreview();
    }

    private void MoveDown(ScheduleEditorStepItem step)
    {
        var index = Steps.IndexOf(step);
        // With three steps the last one has index 2, and 2 >= 3 - 1, so it stays put; an item not
        // in the list returns -1 and is ignored too.
        if (index < 0 || index >= Steps.Count - 1)
        {
            return;
        }
        Steps.Move(index, index + 1);
        RenumberFirstFlags();
        RefreshPreview();
    }

    private void RenumberFirstFlags()
    {
        // Each step is rebuilt rather than flagged in place, because isFirst is only passed to the
        // step item's constructor. Rebuilding also drops the old StepChanged handlers, so AttachStep
        // must be called again on every new item or preview refreshes stop.
        var snapshot = Steps.ToList();
        Steps.Clear();
        for (var i = 0; i < snapshot.Count; i++)
        {
            var current = snapshot[i];
            // Only the item at index 0 gets forceAlways, so a step moved to the top loses its
            // entry condition, and a step moved down from the top keeps Always until it is edited.
            var request = SafeRequest(current, i == 0);
            var rebuilt = CreateStep(request, isFirst: i == 0);
            // Keeps the item's current script object; when it has none, the script is looked up by
            // the id in the request.
            rebuilt.SelectedScript = current.SelectedScript ?? _scriptOptions.FirstOrDefault(script => script.Id == request.ScriptId);
            AttachStep(rebuilt);
            Steps.Add(rebuilt);
        }
    }

    /// <summary>Builds a save request without throwing, falling back to the step's raw fields when the step cannot produce one.</summary>
    private static SaveScheduleStepRequest SafeRequest(ScheduleEditorStepItem step, bool forceAlways)
    {
        // ToRequest may throw for a step that is not fully filled in, and this method runs on
        // every reorder, so failures fall back to the raw fields below.
        try
        {
            var request = step.ToRequest();
            // The first step runs first, so it is rebuilt with condition Always and no exit code
            // or text.
            if (forceAlways)
            {
                return new SaveScheduleStepRequest
                {
                    Id = request.Id,
                    ScriptId = request.ScriptId,
                    PinVersionNumber = request.PinVersionNumber,
                    Label = request.Label,
                    Environment = request.Environment,
                    EntryConditionKind = ScheduleConditionKind.Always,
                    EntryConditionExitCode = null,
                    EntryConditionText = null
                };
            }
            return request;
        }
        catch
        {
            return new SaveScheduleStepRequest
            {
                Id = step.Id,
                ScriptId = step.SelectedScript?.Id ?? Guid.Empty,
                PinVersionNumber = step.PinVersion ? step.PinnedVersionNumber : null,
                Label = step.Label,
                Environment = new RunEnvironmentRequest
                {
                    ExecutionTarget = step.ExecutionTarget,
                    DockerImage = string.IsNullOrWhiteSpace(step.DockerImage) ? null : step.DockerImage,
                    ParameterSetName = step.ParameterSetName
                },
                EntryConditionKind = forceAlways ? ScheduleConditionKind.Always : step.SelectedCondition!.Kind,
                EntryConditionExitCode = step.ExitCode,
                EntryConditionText = step.ConditionText
            };
        }
    }

    /// <summary>
    /// Nothing runs while a save is in progress, so a second click during the await returns at
    /// once.
    /// </summary>
    private async Task SaveAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        // Clears any earlier error before trying, so a stale message is not shown beside a new
        // result.
        ClearStatus();
        try
        {
            var request = new SaveScheduleRequest
            {
                Id = _scheduleId,
                Name = Name,
                Description = Description,
                Enabled = Enabled,
                TriggerKind = SelectedTrigger.Kind,
                IntervalMinutes = IsInterval ? IntervalMinutes : null,
                TimeOfDayMinutes = ShowsTimeOfDay ? (int)TimeOfDay.TotalMinutes : null,
                DaysOfWeekMask = IsWeekly ? BuildDaysMask() : null,
                TimeZoneId = TimeZoneInfo.Local.Id,
                OnceAtUtc = IsOnce ? OnceAt.UtcDateTime : null,
                Steps = Steps.Select((step, index) =>
                {
                    // ToRequest runs for every step; an exception from any step aborts the whole
                    // save and its message is shown via SetError.
                    var stepRequest = step.ToRequest();
                    // As in SafeRequest, the first step is always sent with condition Always, and
                    // its exit code and text are left unset.
                    return index == 0
                        ? new SaveScheduleStepRequest
                        {
                            Id = stepRequest.Id,
                            ScriptId = stepRequest.ScriptId,
                            PinVersionNumber = stepRequest.PinVersionNumber,
                            Label = stepRequest.Label,
                            Environment = stepRequest.Environment,
                            EntryConditionKind = ScheduleConditionKind.Always
                        }
                        : stepRequest;
                }).ToArray()
            };

            var saved = await _schedules.SaveAsync(request);
            _toasts.Show($"Saved schedule “{saved.Name}”", ToastKind.Info, null, null);
            // Leaves the editor only after the save succeeded; on failure the form stays open with
            // the message shown.
            _navigation.NavigateTo<ScheduleManagerViewModel>();
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the save command works again after an error.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Collects the checked days, Sunday first, and lets ScheduleDaysOfWeek.ToMask combine them;
    /// the Monday to Friday default passes five days.
    /// </summary>
    private int BuildDaysMask()
    {
        var days = new List<DayOfWeek>();
        if (Sunday)
        {
            days.Add(DayOfWeek.Sunday);
        }
        if (Monday)
        {
            days.Add(DayOfWeek.Monday);
        }
        if (Tuesday)
        {
            days.Add(DayOfWeek.Tuesday);
        }
        if (Wednesday)
        {
            days.Add(DayOfWeek.Wednesday);
        }
        if (Thursday)
        {
            days.Add(DayOfWeek.Thursday);
        }
        if (Friday)
        {
            days.Add(DayOfWeek.Friday);
        }
        if (Saturday)
        {
            days.Add(DayOfWeek.Saturday);
        }
        return ScheduleDaysOfWeek.ToMask(days.ToArray());
    }

    /// <summary>
    /// Sets each day flag from the stored mask with ScheduleDaysOfWeek.Includes; each setter also
    /// refreshes the preview.
    /// </summary>
    private void ApplyDaysMask(int mask)
    {
        Sunday = ScheduleDaysOfWeek.Includes(mask, DayOfWeek.Sunday);
        Monday = ScheduleDaysOfWeek.Includes(mask, DayOfWeek.Monday);
        Tuesday = ScheduleDaysOfWeek.Includes(mask, DayOfWeek.Tuesday);
        Wednesday = ScheduleDaysOfWeek.Includes(mask, DayOfWeek.Wednesday);
        Thursday = ScheduleDaysOfWeek.Includes(mask, DayOfWeek.Thursday);
        Friday = ScheduleDaysOfWeek.Includes(mask, DayOfWeek.Friday);
        Saturday = ScheduleDaysOfWeek.Includes(mask, DayOfWeek.Saturday);
    }

    private void RefreshPreview()
    {
        // The preview is rebuilt from scratch on every call, so node indexes and the first-node
        // flag always match Steps.
        PreviewNodes.Clear();
        for (var index = 0; index < Steps.Count; index++)
        {
            var step = Steps[index];
            // The title is the label, else the script name, else a 1-based number: a second step
            // with neither label nor script shows as "Step 2".
            var title = string.IsNullOrWhiteSpace(step.Label)
                ? step.SelectedScript?.Name ?? $"Step {index + 1}"
                : step.Label!;
            var location = step.SelectedScript?.Location ?? "Pick a script";
            // The first node has no condition summary, since SaveAsync always sends the first step
            // with condition Always.
            var condition = index == 0
                ? null
                : ScheduleConditionDisplay.Summarize(new ScheduleStep
                {
                    EntryConditionKind = step.SelectedCondition!.Kind,
                    EntryConditionExitCode = step.ExitCode,
                    EntryConditionText = step.ConditionText
                });
            PreviewNodes.Add(new ScheduleFlowNode(index, title, location, condition, index == 0));
        }
    }

    private void ClearStatus()
    {
        StatusMessage = string.Empty;
        IsError = false;
    }

    /// <summary>
    /// Leaves IsBusy unchanged; SaveAsync resets it in its finally block.
    /// </summary>
    private void SetError(string message)
    {
        StatusMessage = message;
        IsError = true;
    }
}
