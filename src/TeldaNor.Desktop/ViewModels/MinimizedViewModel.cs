/*
 * A view model for a compact quick-actions window that lists recent scripts or search results,
 * moves a keyboard selection through them, collects run options and shows a run's output inline.
 * RefreshAsync loads the recent and full script lists, and each SearchText change reaches
 * ApplyFilter after a 120 ms pause; ApplyFilter rebuilds Items from one of the two lists.
 * RunSelectedAsync and StartQuickRunAsync record what is pending, then ShowRunOptionsAsync shows
 * the options panel. Its Close callback, OnRunOptionsClosed, either goes back to the previous
 * panel or starts ExecuteInlineAsync, which reads that same pending state. The Panel property
 * selects which view is visible, and ResetToBrowse clears all pending state.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Lifecycle;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Preferences;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public sealed class MinimizedViewModel : ViewModelBase, IDisposable
{
    private readonly IScriptService _scripts;
    private readonly IRunPrompt _runPrompt;
    private readonly INavigationService _navigation;
    private readonly AppLifetimeHost _lifetime;
    private readonly QuickRunner _quickRunner;
    private readonly UiPreferences _preferences;
    /// <summary>
    /// Kept so that Dispose can end the throttled search stream; otherwise filter passes could
    /// still be posted after disposal.
    /// </summary>
    private readonly IDisposable _searchSubscription;

    public RunOutputSession Output { get; }
    public ObservableCollection<MinimizedScriptItem> Items { get; } = [];
    /// <summary>
    /// Every declared ScriptType value, read once at construction.
    /// </summary>
    public ScriptType[] ScriptTypes { get; } = Enum.GetValues<ScriptType>();

    /// <summary>
    /// Searched when the query is non-empty; both lists are replaced only on the UI thread inside
    /// RefreshAsync.
    /// </summary>
    private readonly List<ScriptOverview> _allScripts = [];
    private readonly List<ScriptOverview> _recentScripts = [];
    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set => this.RaiseAndSetIfChanged(ref _searchText, value);
    }

    private MinimizedScriptItem? _selected;
    public MinimizedScriptItem? Selected
    {
        get => _selected;
        // HasSelection and HasNoSelection are computed from this value, so they are raised here.
        private set
        {
            this.RaiseAndSetIfChanged(ref _selected, value);
            this.RaisePropertyChanged(nameof(HasSelection));
            this.RaisePropertyChanged(nameof(HasNoSelection));
        }
    }

    private string _listTitle = "Recent";
    public string ListTitle
    {
        get => _listTitle;
        private set => this.RaiseAndSetIfChanged(ref _listTitle, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    private MinimizedPanel _panel;
    public MinimizedPanel Panel
    {
        get => _panel;
        // The extra notifications and FocusPanelRequested run on every assignment, even when the
        // value is unchanged; for example, ResetToBrowse while already in Browse still requests
        // panel focus.
        private set
        {
            this.RaiseAndSetIfChanged(ref _panel, value);
            this.RaisePropertyChanged(nameof(IsBrowse));
            this.RaisePropertyChanged(nameof(IsRunOptions));
            this.RaisePropertyChanged(nameof(IsOutput));
            this.RaisePropertyChanged(nameof(IsQuickRun));
            this.RaisePropertyChanged(nameof(PanelTitle));
            FocusPanelRequested?.Invoke();
        }
    }

    public bool IsBrowse => Panel == MinimizedPanel.Browse;
    public bool IsRunOptions => Panel == MinimizedPanel.RunOptions;
    public bool IsOutput => Panel == MinimizedPanel.Output;
    public bool IsQuickRun => Panel == MinimizedPanel.QuickRun;

    /// <summary>
    /// The Output panel shows OutputTitle and falls back to "Output" while it is null; Browse falls
    /// through to the default title.
    /// </summary>
    public string PanelTitle => Panel switch
    {
        MinimizedPanel.RunOptions => "Run options",
        MinimizedPanel.Output => OutputTitle ?? "Output",
        MinimizedPanel.QuickRun => "Quick Run",
        _ => "Quick Actions"
    };

    private RunOptionsViewModel? _runOptions;
    public RunOptionsViewModel? RunOptions
    {
        get => _runOptions;
        private set => this.RaiseAndSetIfChanged(ref _runOptions, value);
    }

    private string? _statusMessage;
    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            this.RaiseAndSetIfChanged(ref _statusMessage, value);
            this.RaisePropertyChanged(nameof(HasStatusMessage));
            this.RaisePropertyChanged(nameof(HasSuccessStatus));
        }
    }

    private bool _statusIsError;
    public bool StatusIsError
    {
        get => _statusIsError;
        private set
        {
            this.RaiseAndSetIfChanged(ref _statusIsError, value);
            this.RaisePropertyChanged(nameof(HasSuccessStatus));
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);
    /// <summary>
    /// A message of "Done" with StatusIsError false gives true; a null or whitespace-only message
    /// always gives false.
    /// </summary>
    public bool HasSuccessStatus => HasStatusMessage && !StatusIsError;

    private string _quickRunContent = string.Empty;
    public string QuickRunContent
    {
        get => _quickRunContent;
        set => this.RaiseAndSetIfChanged(ref _quickRunContent, value);
    }

    private ScriptType _quickRunType;
    public ScriptType QuickRunType
    {
        get => _quickRunType;
        set => this.RaiseAndSetIfChanged(ref _quickRunType, value);
    }

    private string? _outputTitle;
    public string? OutputTitle
    {
        get => _outputTitle;
        private set
        {
            this.RaiseAndSetIfChanged(ref _outputTitle, value);
            this.RaisePropertyChanged(nameof(PanelTitle));
        }
    }

    public bool HasSelection => Selected is not null;
    public bool HasNoSelection => Selected is null;
    /// <summary>
    /// Items changes do not notify these computed flags, so ApplyFilter raises both after each
    /// rebuild.
    /// </summary>
    public bool HasItems => Items.Count > 0;
    public bool HasNoItems => Items.Count == 0;

    /// <summary>
    /// Callbacks supplied from outside; each is invoked null-conditionally, so an unset callback is
    /// skipped.
    /// </summary>
    public Action? RequestClose { get; set; }
    public Action? FocusSearchRequested { get; set; }
    public Action? FocusPanelRequested { get; set; }

    public ReactiveCommand<MinimizedScriptItem, Unit> SelectCommand { get; }
    public ReactiveCommand<Unit, Unit> RunSelectedCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenSelectedCommand { get; }
    public ReactiveCommand<Unit, Unit> QuickRunCommand { get; }
    public ReactiveCommand<Unit, Unit> StartQuickRunCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenMainCommand { get; }
    public ReactiveCommand<Unit, Unit> BackCommand { get; }
    public ReactiveCommand<Unit, Unit> MoveUpCommand { get; }
    public ReactiveCommand<Unit, Unit> MoveDownCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public MinimizedViewModel(
        IScriptService scripts,
        IRunPrompt runPrompt,
        INavigationService navigation,
        AppLifetimeHost lifetime,
        QuickRunner quickRunner,
        UiPreferences preferences)
    {
        _scripts = scripts;
        _runPrompt = runPrompt;
        _navigation = navigation;
        _lifetime = lifetime;
        _quickRunner = quickRunner;
        _preferences = preferences;
        // The highlight colour is read once here, when the session is created.
        Output = new RunOutputSession(preferences.TimestampHighlightColor);

        SelectCommand = ReactiveCommand.Create<MinimizedScriptItem>(Select);
        RunSelectedCommand = ReactiveCommand.CreateFromTask(RunSelectedAsync);
        OpenSelectedCommand = ReactiveCommand.Create(OpenSelected);
        QuickRunCommand = ReactiveCommand.Create(ShowQuickRun);
        StartQuickRunCommand = ReactiveCommand.CreateFromTask(StartQuickRunAsync);
        OpenMainCommand = ReactiveCommand.Create(OpenMain);
        BackCommand = ReactiveCommand.Create(GoBack);
        MoveUpCommand = ReactiveCommand.Create(() => MoveSelection(-1));
        MoveDownCommand = ReactiveCommand.Create(() => MoveSelection(1));
        CloseCommand = ReactiveCommand.Create(HandleEscape);

        // WhenAnyValue also emits the current value, so an initial filter runs after the first
        // pause. Throttle waits until SearchText has been stable for 120 ms and signals off the UI
        // thread, so ApplyFilter is posted back to the UI thread because it changes bound
        // collections.
        _searchSubscription = this.WhenAnyValue(vm => vm.SearchText)
            .Throttle(TimeSpan.FromMilliseconds(120))
            .Subscribe(_ => Dispatcher.UIThread.Post(ApplyFilter));
    }

    /// <summary>
    /// Loads up to 12 recent scripts and all scripts, then swaps both lists and re-filters on the
    /// UI thread. If the service throws, the exception reaches the caller, but IsBusy is still
    /// reset.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_disposed)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var recent = await _scripts.ListRecentScriptsAsync(12);
            var all = (await _scripts.ListScriptsAsync()).ToList();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _recentScripts.Clear();
                _recentScripts.AddRange(recent);
                _allScripts.Clear();
                _allScripts.AddRange(all);
                ApplyFilter();
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A run that is still in progress stays visible when the window is reopened; any other state
    /// returns to Browse.
    /// </summary>
    public void PrepareForShow()
    {
        if (Panel == MinimizedPanel.Output && Output.IsRunning)
        {
            return;
        }

        ResetToBrowse();
    }

    /// <summary>
    /// Stops an active run whatever the current panel is, then clears pending state.
    /// </summary>
    public void OnDismissed()
    {
        if (Output.IsRunning)
        {
            Output.Stop();
        }

        ResetToBrowse();
    }

    /// <summary>
    /// Marks only the item that is reference-equal to the argument; an item not in Items still
    /// becomes Selected, but nothing is marked.
    /// </summary>
    private void Select(MinimizedScriptItem item)
    {
        foreach (var other in Items)
        {
            other.IsSelected = ReferenceEquals(other, item);
        }

        Selected = item;
    }

    private void MoveSelection(int delta)
    {
        if (Panel != MinimizedPanel.Browse || Items.Count == 0)
        {
            return;
        }

        // Falls back to index 0 when nothing is selected or the selection is no longer in Items.
        // For example, with no selection, MoveDown computes 0+1 and selects the second item.
        var index = Selected is null ? 0 : Items.IndexOf(Selected);
        if (index < 0)
        {
            index = 0;
        }

        // With 5 items and index 4, MoveDown clamps 5 to 4, so the selection stays on the last
        // item.
        index = Math.Clamp(index + delta, 0, Items.Count - 1);
        Select(Items[index]);
    }

    private void ApplyFilter()
    {
        // Trimming makes a whitespace-only query show the Recent list.
        var query = SearchText?.Trim() ?? string.Empty;
        var filtered = string.IsNullOrEmpty(query)
            ? _recentScripts
            : ScriptListQuery.Search(_allScripts, query);

        ListTitle = string.IsNullOrEmpty(query) ? "Recent" : "Results";
        // The ID is captured before Items is cleared because the rebuilt list holds new item
        // objects, so the selection is restored by ID rather than by reference.
        var previous = Selected?.Script.Id;

        Items.Clear();
        // At most 40 entries are shown.
        foreach (var script in filtered.Take(40))
        {
            Items.Add(new MinimizedScriptItem(script));
        }

        this.RaisePropertyChanged(nameof(HasItems));
        this.RaisePropertyChanged(nameof(HasNoItems));

        var restore = previous is { } id
            ? Items.FirstOrDefault(item => item.Script.Id == id)
            : null;

        // Keeps the earlier script if it is still listed, otherwise picks the first item,
        // otherwise clears the selection.
        if (restore is not null)
        {
            Select(restore);
        }
        else if (Items.Count > 0)
        {
            Select(Items[0]);
        }
        else
        {
            Selected = null;
        }
    }

    /// <summary>
    /// Works only from Browse with a selection. The script is fetched again by ID to get its
    /// CurrentVersion, and any exception becomes an error status instead of faulting the command.
    /// </summary>
    private async Task RunSelectedAsync()
    {
        if (Selected is null || Panel != MinimizedPanel.Browse)
        {
            return;
        }

        ClearStatus();
        try
        {
            var script = await _scripts.GetByIdAsync(Selected.Script.Id);
            if (script?.CurrentVersion is null)
            {
                SetStatus("This script has no runnable version.", true);
                return;
            }

            // ExecuteInlineAsync and OnRunOptionsClosed read these fields later, so they must be
            // set before the options panel appears.
            _pendingScript = script;
            _pendingIsQuickRun = false;
            await ShowRunOptionsAsync(script.Name, script.Type, script.CurrentVersion.Content, script.Id);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
    }

    private void ShowQuickRun()
    {
        ClearStatus();
        Panel = MinimizedPanel.QuickRun;
    }

    private async Task StartQuickRunAsync()
    {
        // Whitespace-only content is rejected the same way as empty content.
        if (string.IsNullOrWhiteSpace(QuickRunContent))
        {
            SetStatus("Content is required.", true);
            return;
        }

        ClearStatus();
        _pendingScript = null;
        _pendingIsQuickRun = true;
        await ShowRunOptionsAsync("Quick Run", QuickRunType, QuickRunContent);
    }

    private async Task ShowRunOptionsAsync(
        string name,
        ScriptType type,
        string scriptContent,
        Guid? scriptId = null)
    {
        var options = await _runPrompt.CreateOptionsAsync(name, type, null, scriptContent, scriptId);
        // Wired before the options are exposed, so closing the options view always routes back
        // through OnRunOptionsClosed.
        options.Close = OnRunOptionsClosed;
        RunOptions = options;
        Panel = MinimizedPanel.RunOptions;
    }

    private void OnRunOptionsClosed()
    {
        var options = RunOptions;
        if (options is null)
        {
            return;
        }

        // On cancel, a quick run returns to the QuickRun panel with its content kept, and a script
        // run returns to Browse.
        if (!options.Accepted || options.Request is null)
        {
            Panel = _pendingIsQuickRun ? MinimizedPanel.QuickRun : MinimizedPanel.Browse;
            RunOptions = null;
            return;
        }

        var environment = options.Request;
        RunOptions = null;
        // The task is not awaited, so this callback returns as soon as the run starts.
        _ = ExecuteInlineAsync(environment);
    }

    private async Task ExecuteInlineAsync(RunEnvironmentRequest environment)
    {
        Panel = MinimizedPanel.Output;
        // Title precedence: "Quick Run", then the pending script's name, then "Running…".
        OutputTitle = _pendingIsQuickRun ? "Quick Run" : _pendingScript?.Name ?? "Running…";
        Output.Begin("Running…");

        try
        {
            if (_pendingIsQuickRun)
            {
                var output = await _quickRunner.RunAsync(
                    QuickRunContent,
                    QuickRunType,
                    environment.ExecutionTarget,
                    environment,
                    Output.CancellationToken,
                    Output.Progress);

                // The quick runner may return normally after cancellation, so the token is checked
                // to choose the label.
                var cancelled = Output.CancellationToken.IsCancellationRequested;
                OutputTitle = cancelled ? "Run cancelled" : "Quick Run finished";
                Output.Complete(cancelled ? "Run cancelled" : "Output", output);
            }
            else
            {
                // These throws are caught below and shown as "Run failed" with the exception text
                // as the status.
                var script = _pendingScript ?? throw new InvalidOperationException("No script selected.");
                if (script.CurrentVersion is null)
                {
                    throw new InvalidOperationException("This script has no runnable version.");
                }

                var result = await _scripts.RunAsync(
                    script,
                    script.CurrentVersion.VersionNumber,
                    environment.ExecutionTarget,
                    environment,
                    Output.CancellationToken,
                    Output.Progress,
                    ScriptRunOrigin.Manual);
                // An exit code of 0 gives "Finished (exit 0)", and the same text heads the
                // completed output.
                OutputTitle = $"Finished (exit {result.ExitCode})";
                Output.Complete(OutputTitle, result.FormatForDisplay());
                // Reloads both lists after a script run; a quick run does not refresh.
                await RefreshAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation that surfaces as an exception ends with no output text.
            OutputTitle = "Run cancelled";
            Output.Complete("Run cancelled", null);
        }
        catch (Exception ex)
        {
            OutputTitle = "Run failed";
            Output.Fail("Run failed");
            SetStatus(ex.Message, true);
        }
    }

    private void OpenSelected()
    {
        if (Selected is null)
        {
            return;
        }

        // The ID is read first, then the window is closed, the main window is shown and navigation
        // goes to that script.
        var scriptId = Selected.Script.Id;
        RequestClose?.Invoke();
        _lifetime.ShowMainWindow();
        _navigation.NavigateToScript(scriptId, showParameterSets: false, showRunHistory: false);
    }

    private void OpenMain()
    {
        RequestClose?.Invoke();
        _lifetime.ShowMainWindow();
    }

    private void GoBack()
    {
        // Stops a run only when the Output panel is showing, then returns to Browse and moves
        // focus to the search box.
        if (Panel == MinimizedPanel.Output && Output.IsRunning)
        {
            Output.Stop();
        }

        ResetToBrowse();
        FocusSearchRequested?.Invoke();
    }

    private void HandleEscape()
    {
        // Escape only asks for the window to close; it does not stop a run or reset state itself.
        RequestClose?.Invoke();
    }

    /// <summary>
    /// Clearing pending state here means a later options close cannot reuse a stale script or
    /// quick-run flag.
    /// </summary>
    private void ResetToBrowse()
    {
        ClearStatus();
        RunOptions = null;
        _pendingScript = null;
        _pendingIsQuickRun = false;
        Panel = MinimizedPanel.Browse;
    }

    private void ClearStatus()
    {
        StatusMessage = null;
        StatusIsError = false;
    }

    private void SetStatus(string message, bool isError)
    {
        // The error flag is set before the message, so HasSuccessStatus is already correct when
        // the message appears.
        StatusIsError = isError;
        StatusMessage = message;
    }

    /// <summary>
    /// Repeated calls return early; RefreshAsync also checks the flag and does nothing after
    /// disposal.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _searchSubscription.Dispose();
        Output.Dispose();
    }

    private bool _disposed;
    /// <summary>
    /// Set by RunSelectedAsync, cleared for quick runs and by ResetToBrowse; read when the run
    /// starts.
    /// </summary>
    private Script? _pendingScript;
    private bool _pendingIsQuickRun;
}
