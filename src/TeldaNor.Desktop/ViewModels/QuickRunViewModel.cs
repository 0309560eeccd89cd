/*
 * Backs a quick-run window where the user enters script content, picks a script type and runs it.
 * RunCommand checks the content, asks IRunPrompt for an environment, then hands the content to
 * QuickRunner, which reports progress and final text into the shared RunOutputSession. IsRunning
 * gates RunCommand, so only one run is active at a time. The view supplies HostWindow and Close,
 * and disposing the view model disposes the output session.
 */
using TeldaNor.Core.Enums;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Preferences;
using ReactiveUI;
using System.Reactive;
using System.Runtime.CompilerServices;

namespace TeldaNor.Desktop.ViewModels;

public sealed class QuickRunViewModel : ViewModelBase, IDisposable
{
    private readonly QuickRunner _quickRunner;
    private readonly IRunPrompt _runPrompt;
    private ScriptType _scriptType;
    private string? _error;
    private bool _isRunning;
    private bool _showOutput;
    private string _content = string.Empty;
    private double _outputPaneHeight = 220;

    public QuickRunViewModel(
        QuickRunner quickRunner,
        IRunPrompt runPrompt,
        UiPreferences preferences)
    {
        _quickRunner = quickRunner;
        _runPrompt = runPrompt;
        Output = new RunOutputSession(preferences.TimestampHighlightColor);
        // RunCommand can execute only while IsRunning is false, so it stays disabled until the
        // finally block in RunAsync clears the flag.
        var canRun = this.WhenAnyValue(x => x.IsRunning, running => !running);
        RunCommand = ReactiveCommand.CreateFromTask(RunAsync, canRun);
        CloseCommand = ReactiveCommand.Create(CloseWindow);
    }

    public RunOutputSession Output { get; }

    public ScriptType[] ScriptTypes { get; } = Enum.GetValues<ScriptType>();

    public string Content
    {
        get => _content;
        set => this.RaiseAndSetIfChanged(ref _content, value);
    }

    public ScriptType ScriptType
    {
        get => _scriptType;
        set => this.RaiseAndSetIfChanged(ref _scriptType, value);
    }

    public string? Error
    {
        get => _error;
        private set
        {
            this.RaiseAndSetIfChanged(ref _error, value);
            // HasError is computed from Error and raises no notification of its own, so it is
            // announced here or bound views would keep a stale value.
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(Error);

    public bool IsRunning
    {
        get => _isRunning;
        private set => this.RaiseAndSetIfChanged(ref _isRunning, value);
    }

    public bool ShowOutput
    {
        get => _showOutput;
        private set => this.RaiseAndSetIfChanged(ref _showOutput, value);
    }

    public double OutputPaneHeight
    {
        get => _outputPaneHeight;
        set => this.RaiseAndSetIfChanged(ref _outputPaneHeight, value);
    }

    /// <summary>
    /// Set by the view; while it is null, CloseCommand does nothing.
    /// </summary>
    public Action? Close { get; set; }

    /// <summary>
    /// Used as the owner of the environment prompt and brought back to the front once that prompt
    /// closes.
    /// </summary>
    public Avalonia.Controls.Window? HostWindow { get; set; }

    public ReactiveCommand<Unit, Unit> RunCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public void Dispose() => Output.Dispose();

    private void CloseWindow() => Close?.Invoke();

    private async Task RunAsync()
    {
        if (string.IsNullOrWhiteSpace(Content))
        {
            Error = "Content is required.";
            return;
        }

        Error = null;
        var environment = await _runPrompt.PromptAsync(
            "Quick Run",
            ScriptType,
            scriptContent: Content,
            owner: HostWindow);
        // A null environment means the prompt was dismissed, so the method returns before the
        // output pane is shown or IsRunning is set.
        if (environment is null)
        {
            return;
        }

        await ReactivateHostAsync();
        ShowOutput = true;
        IsRunning = true;
        Output.Begin("Running…");
        try
        {
            var output = await _quickRunner.RunAsync(
                Content,
                ScriptType,
                environment.ExecutionTarget,
                environment,
                Output.CancellationToken,
                Output.Progress);
            // A run can stop after cancellation without throwing, so the token is checked here to
            // label the result "Run cancelled" instead of "Output".
            Output.Complete(Output.CancellationToken.IsCancellationRequested ? "Run cancelled" : "Output", output);
        }
        catch (OperationCanceledException)
        {
            Output.Complete("Run cancelled");
        }
        catch (Exception ex)
        {
            // The exception message goes to Error for the window, while the output session only
            // records that the run failed.
            Error = ex.Message;
            Output.Fail("Run failed");
        }
        finally
        {
            IsRunning = false;
        }
    }

    private async Task ReactivateHostAsync()
    {
        if (HostWindow is null)
        {
            return;
        }

        // Queued on the UI thread at Input priority, so activation and focus happen on the thread
        // that owns the window.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            HostWindow.Activate();
            HostWindow.Focus();
        }, Avalonia.Threading.DispatcherPriority.Input);
    }
}
