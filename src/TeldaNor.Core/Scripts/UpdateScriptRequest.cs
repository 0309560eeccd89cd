/*
 * Carries the edited values of an existing script, found by Id; required members must be set at
 * creation.
 */
using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Scripts;

/// <summary>
/// Input for <see cref="IScriptService.UpdateAsync"/> — edit an existing script.
/// </summary>
public sealed class UpdateScriptRequest
{
  public required Guid Id { get; set; }
  public required string Name { get; set; }
  /// <summary>
  /// Init-only, so unlike the rest it cannot change after creation.
  /// </summary>
  public string? Description { get; init; }
  public required ScriptType ScriptType { get; set; }
  public List<string> Tags { get; set; } = [];
  public required string Content { get; set; }
  public string? ParametersJson { get; set; }
  public bool SetAsDefault { get; set; } = true;
}
