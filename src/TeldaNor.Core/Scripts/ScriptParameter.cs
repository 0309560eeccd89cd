/*
 * Immutable script parameter holding a name, an optional default and a sensitivity flag that
 * defaults to false.
 */
namespace TeldaNor.Core.Scripts;

public sealed record ScriptParameter(
    string Name,
    string? DefaultValue,
    bool IsSensitive = false);
