using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public sealed class ScriptRunItem : ViewModelBase
{
    public ScriptRunItem(ScriptRun run)
    {
        Run = run;
    }

    public ScriptRun Run { get; }

    public Guid Id => Run.Id;
    public string Title => Run.Title;
    public string WhenDisplay => Run.WhenDisplay;
    public string VersionDisplay => Run.VersionDisplay;
    public string SubtitleDisplay => Run.SubtitleDisplay;
    public string OriginDisplay => Run.OriginDisplay;
    public bool IsVersionDeleted => Run.IsVersionDeleted;
    public string StatusDisplay => Run.StatusDisplay;
    public string OutputDisplay => Run.OutputDisplay;
    /// <summary>
    /// Parsed again on every read, so each binding gets a fresh list built from the current output
    /// text.
    /// </summary>
    public IReadOnlyList<RunOutputLine> OutputLines => RunOutputHighlighter.Parse(OutputDisplay);
    public string ContentDisplay => Run.ContentDisplay;
    public string ParametersDisplay => Run.ParametersDisplay;
    public bool HasParameters => Run.HasParametersDisplay;
    public bool IsFailed => Run.Status == RunStatus.Failed;

    /// <summary>
    /// Empty while the run has no finish time, so a run still going shows no duration; otherwise
    /// the run title's rule: whole milliseconds under one second, else one-decimal seconds.
    /// </summary>
    public string DurationDisplay => Run.FinishedAt is { } finished
        ? (finished - Run.StartedAt).TotalMilliseconds is var ms && ms < 1000 ? $"{Math.Max(ms, 0):0} ms" : $"{ms / 1000:0.0}s"
        : string.Empty;

    /// <summary>
    /// Falls back to the bare label when the version text is null or empty, so no dangling
    /// separator is shown.
    /// </summary>
    public string ScriptThatRanLabel =>
        string.IsNullOrEmpty(VersionDisplay)
            ? "Script that ran"
            : "Script that ran · " + VersionDisplay;
}
