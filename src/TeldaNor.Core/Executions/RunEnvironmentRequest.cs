using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;

namespace TeldaNor.Core.Executions;

/// <summary>
/// What the user chose for one run: where it runs, which saved credentials and extra variables it
/// gets, and its parameter values. Schedules store it as JSON through ScheduleEnvironment.
/// </summary>
public sealed class RunEnvironmentRequest
{
    public ExecutionTarget ExecutionTarget { get; init; }

    public IReadOnlyList<Guid> CredentialIds { get; init; } = [];

    public IReadOnlyList<RunEnvironmentVariable> ExtraVariables { get; init; } = [];

    public IReadOnlyList<ScriptParameterValue> Parameters { get; init; } = [];

    /// <summary>The set the values came from, recorded in the run history; null for none.</summary>
    public string? ParameterSetName { get; init; }

    /// <summary>Used only when <see cref="ExecutionTarget"/> is Docker.</summary>
    public string? DockerImage { get; init; }
}
