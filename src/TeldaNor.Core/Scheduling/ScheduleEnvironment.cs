/*
 * Turns a run-environment request into a JSON string and back, so it can be stored on a schedule
 * and rebuilt for later runs. Serialize maps the request to a private DTO and writes it.
 * Deserialize reads the DTO and maps it back. Both directions use the same options, so property
 * names and enum spellings match. Reading returns an empty request rather than throwing on blank
 * or malformed text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Scripts;

namespace TeldaNor.Core.Scheduling;

/// <summary>
/// Persists a <see cref="RunEnvironmentRequest"/> on a <see cref="Schedule"/> so timer runs can reproduce
/// exactly what the operator would have configured manually.
/// </summary>
public static class ScheduleEnvironment
{
    /// <summary>
    /// Property names are camelCase and null properties are omitted. Enums are written as camelCase
    /// names, and the converter's true flag still accepts numeric values when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };

    public static string Serialize(RunEnvironmentRequest environment)
    {
        // A null request is stored as an empty one.
        var dto = ToDto(environment ?? new RunEnvironmentRequest());
        return JsonSerializer.Serialize(dto, Options);
    }

    public static RunEnvironmentRequest Deserialize(string? json)
    {
        // Blank input, the JSON literal null and malformed JSON all yield an empty request, so a
        // schedule with no stored environment or a damaged one still runs with defaults.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new RunEnvironmentRequest();
        }

        try
        {
            var dto = JsonSerializer.Deserialize<EnvironmentDto>(json, Options);
            return dto is null ? new RunEnvironmentRequest() : FromDto(dto);
        }
        catch (JsonException)
        {
            return new RunEnvironmentRequest();
        }
    }

    private static EnvironmentDto ToDto(RunEnvironmentRequest environment)
        => new()
        {
            ExecutionTarget = environment.ExecutionTarget,
            CredentialIds = environment.CredentialIds.ToList(),
            ExtraVariables = environment.ExtraVariables.Select(variable => new VariableDto(variable.Name, variable.Value)).ToList(),
            Parameters = environment.Parameters.Select(parameter => new ParameterDto(parameter.Name, parameter.Value, parameter.IsSensitive)).ToList(),
            ParameterSetName = environment.ParameterSetName,
            DockerImage = environment.DockerImage,
        };

    /// <summary>
    /// Absent lists become empty lists, so callers never see null collections. A missing execution
    /// target takes the enum's default value.
    /// </summary>
    private static RunEnvironmentRequest FromDto(EnvironmentDto dto)
        => new()
        {
            ExecutionTarget = dto.ExecutionTarget,
            CredentialIds = dto.CredentialIds ?? new List<Guid>(),
            ExtraVariables = new List<RunEnvironmentVariable>(
                (dto.ExtraVariables ?? new List<VariableDto>()).Select(variable => new RunEnvironmentVariable(variable.Name, variable.Value))),
            Parameters = new List<ScriptParameterValue>(
                (dto.Parameters ?? new List<ParameterDto>()).Select(parameter => new ScriptParameterValue(parameter.Name, parameter.Value, parameter.IsSensitive))),
            ParameterSetName = dto.ParameterSetName,
            DockerImage = dto.DockerImage,
        };

    private sealed class EnvironmentDto
    {
        /// <summary>
        /// This property is non-nullable, so it is written even when it holds its default value.
        /// </summary>
        public ExecutionTarget ExecutionTarget { get; set; }

        public List<Guid>? CredentialIds { get; set; }

        public List<VariableDto>? ExtraVariables { get; set; }

        public List<ParameterDto>? Parameters { get; set; }

        public string? ParameterSetName { get; set; }

        public string? DockerImage { get; set; }
    }

    private sealed record VariableDto(string Name, string Value);

    private sealed record ParameterDto(string Name, string Value, bool IsSensitive);
}
