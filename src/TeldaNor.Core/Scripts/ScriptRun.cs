using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Scripts;

/// <summary>
/// One execution of a script, holding snapshots (version number, name, schedule name, final
/// content) so history stays readable after the source rows change or are deleted.
/// </summary>
public class ScriptRun
{
  public Guid Id { get; set; }

  public Guid ScriptId { get; set; }
  public Script Script { get; set; } = null!;

  public Guid? ScriptVersionId { get; set; }
  public ScriptVersion? ScriptVersion { get; set; }

  /// <summary>
  /// Kept alongside ScriptVersionId so the number survives when the version row is gone;
  /// IsVersionDeleted relies on this.
  /// </summary>
  public int? VersionNumber { get; set; }
  public string? VersionName { get; set; }

  public RunStatus Status { get; set; }

  public ExecutionTarget ExecutionTarget { get; set; }

  /// <summary>Origin: manual Run or a schedule trigger — see <see cref="OriginDisplay"/>.</summary>
  public ScriptRunOrigin Origin { get; set; } = ScriptRunOrigin.Manual;

  /// <summary>Schedule name for scheduled runs (snapshot, not a FK).</summary>
  public string? ScheduleName { get; set; }

  public string? RuntimeName { get; set; }

  /// <summary>Container image used when <see cref="ExecutionTarget"/> is Docker.</summary>
  public string? DockerImage { get; set; }
  public string? ParametersJson { get; set; }
  public string? ParameterSetName { get; set; }

  public string? FinalScriptContent { get; set; }

  public DateTime StartedAt { get; set; }
  public DateTime? FinishedAt { get; set; }

  public int? ExitCode { get; set; }

  public ScriptRunResult? Result { get; set; }

  /// <summary>Short label for list rows / history (run status word).</summary>
  public string StatusDisplay =>
    Status switch
    {
      RunStatus.Succeeded => "Succeeded",
      RunStatus.Failed => "Failed",
      RunStatus.Cancelled => "Cancelled",
      RunStatus.TimedOut => "Timed out",
      RunStatus.Running => "Running",
      _ => "Pending"
    };

  /// <summary>Who started the run: manual or schedule (with name when known).</summary>
  public string OriginDisplay =>
    Origin == ScriptRunOrigin.Scheduled
      ? (string.IsNullOrWhiteSpace(ScheduleName)
          ? "Scheduled"
          : $"Scheduled · {ScheduleName}")
      : "Manual";

  /// <summary>Local start time, general culture, for history rendering.</summary>
  public string WhenDisplay => StartedAt.ToLocalTime().ToString("g");

  /// <summary>
  /// Which script version this run captured (or “deleted” when the version row is gone),
  /// with the version name appended when known.
  /// </summary>
  public string VersionDisplay
  {
    get
    {
      // The deleted check comes first because a missing ScriptVersion with a recorded number must
      // not fall through to the plain "v{num}" label.
      if (IsVersionDeleted)
      {
        return VersionNumber.HasValue
          ? $"v{VersionNumber.Value} · version deleted"
          : "Version deleted";
      }

      if (VersionNumber is not { } num)
      {
        return string.Empty;
      }

      var label = $"v{num}";
      // The live version row's name wins over the snapshot, so renaming a version renames it in
      // history too.
      var named =
        ScriptVersion?.VersionName ?? VersionName;
      if (!string.IsNullOrWhiteSpace(named))
      {
        return $"{label} · {named}";
      }

      return label;
    }
  }

  /// <summary>True when a version number is recorded but the version row could not be loaded.</summary>
  public bool IsVersionDeleted =>
    VersionNumber.HasValue && ScriptVersion == null;

  /// <summary>Where the script ran, for history/detail views.</summary>
  public string ExecutionTargetDisplay =>
    ExecutionTarget == ExecutionTarget.Docker ? "Docker" : "Local";

  /// <summary>
  /// Subtitle line: <c>"{Origin} · {Version} · {Target} · {date}"</c>.
  /// </summary>
  public string SubtitleDisplay
  {
    get
    {
      // With no version number, VersionDisplay is empty and the segment is dropped to avoid a
      // doubled " · " separator.
      return string.IsNullOrEmpty(VersionDisplay)
        ? $"{OriginDisplay} · {ExecutionTargetDisplay} · {WhenDisplay}"
        : $"{OriginDisplay} · {VersionDisplay} · {ExecutionTargetDisplay} · {WhenDisplay}";
    }
  }
  
  /// <summary>Title line for a history row (status, when, outcome).</summary>
  public string Title
  {
    get
    {
      var result = $"{StatusDisplay} · {OriginDisplay} · {ExecutionTargetDisplay}";

      if (ExitCode is { } exit)
      {
        result += $" · exit {exit}";
      }

      if (FinishedAt is { } finished)
      {
        // Under one second it shows whole milliseconds, otherwise one-decimal seconds: 850 ms
        // gives "850 ms", 2340 ms gives "2.3s". Max clamps a clock skew where FinishedAt precedes
        // StartedAt to "0 ms"; the seconds branch can still show a negative value only for skews
        // of a second or more.
        var ms = (finished - StartedAt).TotalMilliseconds;
        result += ms < 1000
          ? $" · {Math.Max(ms, 0):0} ms"
          : $" · {(finished - StartedAt).TotalSeconds:0.0}s";
      }

      return result;
    }
  }

  /// <summary>Combined script output and error for the run detail view.</summary>
  public string OutputDisplay => Result?.FormatForDisplay() ?? "(no output)";

  /// <summary>Actual text sent to the runtime for this execution.</summary>
  public string ContentDisplay =>
    string.IsNullOrWhiteSpace(FinalScriptContent)
      ? "(empty)"
      : FinalScriptContent;

  public string ParametersDisplay =>
    ScriptParameters.FormatForDisplay(ParametersJson, ParameterSetName);

  /// <summary>
  /// False when FormatForDisplay returns blank, so the UI can hide the parameters section entirely.
  /// </summary>
  public bool HasParametersDisplay => !string.IsNullOrWhiteSpace(ParametersDisplay);
}
