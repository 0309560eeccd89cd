using System.Text.Json;

namespace TeldaNor.Core.Scripts;

/// <summary>
/// A named collection of parameter values for a script (e.g. "Staging", "Prod EU").
/// </summary>
public class ScriptParameterSet
{
  public Guid Id { get; set; }

  public Guid ScriptId { get; set; }
  public Script Script { get; set; } = null!;

  public string Name { get; set; } = null!;

  /// <summary>JSON object: { "paramName": "value", ... }</summary>
  public string ValuesJson { get; set; } = "{}";

  public DateTime CreatedAt { get; set; }
  public DateTime LastUpdatedAt { get; set; }

  /// <summary>
  /// Parsed from ValuesJson on every access rather than cached, so edits to ValuesJson show up
  /// immediately and each read allocates a new list.
  /// </summary>
  public IReadOnlyList<ScriptParameterValue> Values
    => ScriptParameters.ParseValues(ValuesJson);
}
