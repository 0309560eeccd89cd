namespace TeldaNor.Core.Executions;

/// <summary>
/// A credential that tools read from a file (a key, a service-account JSON). It is written into
/// the run's temp folder, and <see cref="EnvironmentName"/> receives the path the script sees, which
/// differs between a local and a Docker run.
/// </summary>
public sealed record RunSecretFile(string FileName, string Content, string EnvironmentName);
