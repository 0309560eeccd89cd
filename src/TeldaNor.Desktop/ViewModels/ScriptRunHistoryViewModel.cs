/*
 * Lists a script's past runs, wraps each in a ScriptRunItem and keeps one selected, exposing its
 * output lines and parameters for display. Delete and Clear go through the script service, show a
 * toast and then call ReloadAsync, which rebuilds the list and chooses the selection. The
 * timestamp highlight color is forwarded from the shared preferences through a subscription that
 * stays live until Dispose is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;
using TeldaNor.Desktop.Preferences;
using ReactiveUI;
using System.Reactive;

namespace TeldaNor.Desktop.ViewModels;

public sealed class ScriptRunHistoryViewModel : ViewModelBase, IDisposable
{
    private readonly IScriptService _scriptService;
    private readonly INavigationService _navigation;
    private readonly IToastService _toasts;
    private readonly IDisposable _preferencesSubscription;
    private ScriptRunItem? _selectedRun;

    public ScriptRunHistoryViewModel(
        Guid scriptId,
        IScriptService scriptService,
        INavigationService navigation,
        UiPreferences preferences,
        IToastService toasts,
        bool isFullView)
    {
        ScriptId = scriptId;
        IsFullView = isFullView;
        _scriptService = scriptService;
        _navigation = navigation;
        _toasts = toasts;
        Preferences = preferences;
        // TimestampHighlightColor is forwarded from preferences, so bound views update when that
        // setting changes, until Dispose lets the long-lived preferences go of this view model.
        _preferencesSubscription = preferences
            .WhenAnyValue(pref => pref.TimestampHighlightColor)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(TimestampHighlightColor)));

        OpenFullViewCommand = ReactiveCommand.Create(OpenFullView);
        ExitFullViewCommand = ReactiveCommand.Create(ExitFullView);
        CollapseCommand = ReactiveCommand.Create(() => CollapseRequested?.Invoke());
        RequestDeleteCommand = ReactiveCommand.CreateFromTask<ScriptRunItem>(DeleteAsync);
        ClearCommand = ReactiveCommand.CreateFromTask(ClearAsync);

        // Fire-and-forget initial load; Runs is empty until it completes, and a failed load is shown
        // as a toast.
        _ = ObserveAsync(ReloadAsync(), ex => _toasts.Show(ex.Message, ToastKind.Error));
    }

    public Guid ScriptId { get; }

    public void Dispose() => _preferencesSubscription.Dispose();

    public bool IsFullView { get; }

    public UiPreferences Preferences { get; }

    public Color TimestampHighlightColor => Preferences.TimestampHighlightColor;

    private string _scriptName = "Script";
    public string ScriptName
    {
        get => _scriptName;
        private set => this.RaiseAndSetIfChanged(ref _scriptName, value);
    }

    public string Title => IsFullView
        ? $"Run history · {ScriptName}"
        : "Run history";

    public ObservableCollection<ScriptRunItem> Runs { get; } = [];

    /// <summary>
    /// The three selected-run properties below are computed from this one, so each change is raised
    /// here.
    /// </summary>
    public ScriptRunItem? SelectedRun
    {
        get => _selectedRun;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedRun, value);
            this.RaisePropertyChanged(nameof(SelectedOutputLines));
            this.RaisePropertyChanged(nameof(SelectedParametersDisplay));
            this.RaisePropertyChanged(nameof(HasSelectedParameters));
        }
    }

    /// <summary>
    /// An empty list when nothing is selected, so bindings never see null.
    /// </summary>
    public IReadOnlyList<RunOutputLine> SelectedOutputLines
        => SelectedRun?.OutputLines ?? [];

    public string SelectedParametersDisplay => SelectedRun?.ParametersDisplay ?? string.Empty;

    public bool HasSelectedParameters => SelectedRun?.HasParameters ?? false;

    /// <summary>
    /// Starts true to match the empty Runs list before the first load finishes.
    /// </summary>
    private bool _hasNoRuns = true;

    private bool _hasRuns;
    /// <summary>
    /// HasRuns and HasNoRuns are stored as a pair and are both set in ReloadAsync.
    /// </summary>
    public bool HasRuns
    {
        get => _hasRuns;
        private set => this.RaiseAndSetIfChanged(ref _hasRuns, value);
    }

    public bool HasNoRuns
    {
        get => _hasNoRuns;
        private set => this.RaiseAndSetIfChanged(ref _hasNoRuns, value);
    }

    /// <summary>
    /// Computed from HasRuns, so ReloadAsync raises its change by hand.
    /// </summary>
    public bool ShowClearButton => HasRuns;

    private string _runHistorySummary = "No runs yet.";
    public string RunHistorySummary
    {
        get => _runHistorySummary;
        private set => this.RaiseAndSetIfChanged(ref _runHistorySummary, value);
    }

    public Action? CollapseRequested { get; set; }
    public Action? OpenFullViewRequested { get; set; }
    public bool ShowCollapseButton => !IsFullView;
    public ICommand OpenFullViewCommand { get; }
    public ICommand ExitFullViewCommand { get; }
    public ICommand CollapseCommand { get; }

    public ReactiveCommand<ScriptRunItem, Unit> RequestDeleteCommand { get; }
    public ICommand ClearCommand { get; }

    public async Task ReloadAsync(Guid? selectId = null)
    {
        var script = await _scriptService.GetByIdAsync(ScriptId);
        // When the script is not found, the previous name and title are kept.
        if (script is not null)
        {
            ScriptName = script.Name;
            this.RaisePropertyChanged(nameof(Title));
        }

        var runs = await _scriptService.ListRunsAsync(ScriptId);
        Runs.Clear();
        foreach (var run in runs)
        {
            Runs.Add(new ScriptRunItem(run));
        }

        HasRuns = Runs.Count > 0;
        HasNoRuns = !HasRuns;
        RunHistorySummary = HasRuns
            ? Runs.Count == 1 ? "1 run" : $"{Runs.Count} runs"
            : "No runs yet.";
        this.RaisePropertyChanged(nameof(ShowClearButton));

        // An id that is found is selected; a missing or absent id falls back to the first run, and
        // an empty list gives null. For example, after deleting the selected run of three, the
        // first of the remaining two is selected.
        SelectedRun = selectId is { } id
            ? Runs.FirstOrDefault(run => run.Id == id) ?? Runs.FirstOrDefault()
            : Runs.FirstOrDefault();
    }

    private void OpenFullView()
    {
        if (OpenFullViewRequested is not null)
        {
            OpenFullViewRequested();
        }
        else
        {
            _navigation.NavigateToRunHistory(ScriptId);
        }
    }

    private void ExitFullView()
    {
        if (_navigation.CanGoBack)
        {
            _navigation.GoBack();
        }
    }

    /// <summary>
    /// The run to delete comes in as the command parameter rather than from the selection.
    /// </summary>
    private async Task DeleteAsync(ScriptRunItem item)
    {
        try
        {
            await _scriptService.DeleteRunAsync(ScriptId, item.Id);
            _toasts.Show("Deleted run.", ToastKind.Info);
            // If the deleted run was selected, null is passed so the first run is chosen;
            // otherwise the current selection is kept by id.
            await ReloadAsync(SelectedRun?.Id == item.Id ? null : SelectedRun?.Id);
        }
        catch (Exception ex)
        {
            _toasts.Show(ex.Message, ToastKind.Error);
        }
    }

    private async Task ClearAsync()
    {
        try
        {
            await _scriptService.ClearRunsAsync(ScriptId);
            _toasts.Show("Cleared run history.", ToastKind.Info);
            // After clearing, the list is empty, nothing is selected and HasNoRuns is true.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _toasts.Show(ex.Message, ToastKind.Error);
        }
    }
}
