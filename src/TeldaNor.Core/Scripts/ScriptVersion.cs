/*
 * Records one saved snapshot of a script: its content, parameters, optional name and change note,
 * and whether it was runnable, with which runtime, when saved.
 */
using TeldaNor.Core.Runtimes;

namespace TeldaNor.Core.Scripts;

public class ScriptVersion
{
  public Guid Id { get; set; }

  public Guid ScriptId { get; set; }
  public Script Script { get; set; } = null!;

  public int VersionNumber { get; set; }

  public string? VersionName { get; set; }

  public string Content { get; set; } = default!;

  public string? ParametersJson { get; set; }

  public string? ChangeNote { get; set; }

  /// <summary>
  /// Install/runnability at the time this version was saved.
  /// </summary>
  public bool IsRunnable { get; set; } = true;
  public Guid? RuntimeId { get; set; }

  public DateTime CreatedAt { get; set; }
}
