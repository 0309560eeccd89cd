using System.Reactive;
using System.Text;
using Avalonia.Media;
using Avalonia.Threading;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Preferences;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// Output capture for a run: every chunk of output is appended to the full log and
/// re-highlighted by <see cref="RunOutputHighlighter"/> as it arrives.
/// <see cref="Stop"/> cancels the run through <see cref="CancellationToken"/>, and
/// freezing holds back display updates until the view is unfrozen.
/// </summary>
public sealed class RunOutputSession : ReactiveObject, IDisposable
{
    /// <summary>
    /// Full output of the current run, kept from Begin to the next Begin. Always read and written
    /// under _gate, because chunks can be appended off the UI thread.
    /// </summary>
    private readonly StringBuilder _buffer = new();
    private readonly object _gate = new();
    private bool _isRunning;
    private bool _isFrozen;
    private string? _pendingSnapshot;

    /// <summary>
    /// Replaced in ResetCancellation when TryReset fails, so callers should read CancellationToken
    /// after Begin, not before.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private IProgress<string> _progress;

    private IReadOnlyList<RunOutputLine> _lines = RunOutputHighlighter.Parse(string.Empty);
    private string _status = "Running…";

    public RunOutputSession(Color? timestampColor = null)
    {
        TimestampHighlightColor = timestampColor ?? HighlightColor.Default;
        // Progress<string> captures the SynchronizationContext at construction, so chunk callbacks
        // go wherever this session was created.
        _progress = new Progress<string>(OnChunk);
        StopCommand = ReactiveCommand.Create(
            Stop, this.WhenAnyValue(x => x.IsRunning));
        ToggleFreezeCommand = ReactiveCommand.Create(ToggleFreeze);
    }

    /// <summary>
    /// Accent color for captured timestamps.
    /// </summary>
    public Color TimestampHighlightColor { get; }

    public IProgress<string> Progress => _progress;

    public CancellationToken CancellationToken => _cts.Token;

    public IReadOnlyList<RunOutputLine> Lines
    {
        get => _lines;
        private set => this.RaiseAndSetIfChanged(ref _lines, value);
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set => this.RaiseAndSetIfChanged(ref _isRunning, value);
    }

    public bool IsFrozen
    {
        get => _isFrozen;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isFrozen, value);
            this.RaisePropertyChanged(nameof(FreezeLabel));
        }
    }

    public string FreezeLabel => IsFrozen ? "Unfreeze" : "Freeze";

    public string Status
    {
        get => _status;
        private set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    public ReactiveCommand<Unit, Unit> StopCommand { get; }

    public ReactiveCommand<Unit, Unit> ToggleFreezeCommand { get; }

    /// <summary>
    /// Resets for a run that's about to go.
    /// </summary>
    public void Begin(string status = "Running…")
    {
        ResetCancellation();
        lock (_gate)
        {
            _buffer.Clear();
            _pendingSnapshot = null;
        }
        Lines = RunOutputHighlighter.Parse(string.Empty);
        IsFrozen = false;
        Status = status;
        IsRunning = true;
    }

    /// <summary>
    /// The run finished (or was cancelled). When the command emitted nothing this
    /// falls back to <paramref name="emptyFallback"/>.
    /// </summary>
    public void Complete(string status, string? emptyFallback = null)
    {
        IsRunning = false;
        Status = status;
        string text;
        // Takes the buffer under the lock, since a late chunk may still be appending from another
        // thread.
        lock (_gate) text = _buffer.ToString();
        if (text.Length == 0 && !string.IsNullOrEmpty(emptyFallback)) text = emptyFallback;
        // force bypasses the freeze, so the final output is shown even when the view is frozen;
        // IsFrozen itself stays set.
        ApplySnapshot(text, force: true);
    }

    /// <summary>
    /// Settles the session as failed without touching the captured lines.
    /// </summary>
    public void Fail(string status = "Run failed")
    {
        IsRunning = false;
        Status = status;
    }

    public void Dispose() => _cts.Dispose();

    /// <summary>
    /// Cancels the running command.
    /// </summary>
    public void Stop()
    {
        // Guard keeps a Stop on an idle session from setting the "Stopping…" status.
        if (!IsRunning) return;
        try
        {
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Session already disposed.
        }
        Status = "Stopping…";
    }

    private void ResetCancellation()
    {
        // Once a run is cancelled its prior token must not read as cancelled, so
        // the CancellationTokenSource resets for the next run.
        if (!_cts.TryReset())
        {
            _cts.Dispose();
            _cts = new CancellationTokenSource();
        }
        // A fresh Progress replaces the old one so the next run gets a new reporter; a late chunk
        // of an older reporter is dropped, so it cannot land in this run's buffer.
        Progress<string>? progress = null;
        progress = new Progress<string>(chunk =>
        {
            if (ReferenceEquals(progress, _progress)) OnChunk(chunk);
        });
        _progress = progress;
    }

    private void ToggleFreeze()
    {
        if (IsFrozen)
        {
            IsFrozen = false;
            string? pending;
            lock (_gate)
            {
                // Take and clear in one locked step, so a snapshot stored at the same moment by
                // ApplySnapshot isn't lost or applied twice.
                pending = _pendingSnapshot;
                _pendingSnapshot = null;
            }
            if (pending is not null)
                Lines = RunOutputHighlighter.Parse(pending);
            // No pending update: nothing finished arriving while frozen, so no
            // need to re-parse an identical document.
        }
        else
        {
            IsFrozen = true;
        }
    }

    private void OnChunk(string chunk)
    {
        string snapshot;
        lock (_gate)
        {
            // Each chunk yields the whole text so far; the highlighter re-parses the full log, not
            // the delta.
            _buffer.Append(chunk);
            snapshot = _buffer.ToString();
        }
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplySnapshot(snapshot, force: false);
            return;
        }
        // Off the UI thread, Lines must be set through the dispatcher because bound views observe
        // it.
        Dispatcher.UIThread.Post(() => ApplySnapshot(snapshot, force: false));
    }

    private void ApplySnapshot(string snapshot, bool force)
    {
        // While frozen only the latest snapshot is kept; earlier ones are overwritten because each
        // holds the full text.
        if (IsFrozen && !force)
        {
            lock (_gate)
            {
                _pendingSnapshot = snapshot;
            }
            return;
        }
        Lines = RunOutputHighlighter.Parse(snapshot);
    }
}
