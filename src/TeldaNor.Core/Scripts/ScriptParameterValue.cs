namespace TeldaNor.Core.Scripts;

/// <summary>
/// One named value inside a saved parameter set. Record equality and hashing use
/// <see cref="Name"/>, <see cref="Value"/> and <see cref="IsSensitive"/>.
/// </summary>
public sealed record ScriptParameterValue(
  string Name,
  string Value,
  bool IsSensitive = false);
