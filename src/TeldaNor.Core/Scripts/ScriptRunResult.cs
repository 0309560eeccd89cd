/*
 * Stores a run's exit code and captured output and error streams, and merges the streams into one
 * display text.
 */
namespace TeldaNor.Core.Scripts;

public class ScriptRunResult
{
  public Guid Id { get; set; }

  public Guid ScriptRunId { get; set; }
  public ScriptRun ScriptRun { get; set; } = null!;

  public int ExitCode { get; set; }

  public string? Output { get; set; }

  public string? Error { get; set; }

  public string FormatForDisplay()
  {
    var outText = Output?.Trim() ?? "";
    var errText = Error?.Trim() ?? "";

    if (string.IsNullOrEmpty(outText) && string.IsNullOrEmpty(errText))
    {
      return "(no output)";
    }

    if (string.IsNullOrEmpty(errText))
    {
      return outText;
    }

    if (string.IsNullOrEmpty(outText))
    {
      return errText;
    }

    // Both are non-empty after trimming: output first, then a blank line, then error.
    return outText + "\n\n" + errText;
  }
}
