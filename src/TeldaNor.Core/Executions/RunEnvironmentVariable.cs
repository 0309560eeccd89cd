namespace TeldaNor.Core.Executions;

/// <summary>
/// One environment variable for a run; passed with <c>-e</c> in Docker and set on the process
/// locally.
/// </summary>
public sealed record RunEnvironmentVariable(string Name, string Value);
