/*
 * Carries the input needed to create a script: a required name, type and content, plus an optional
 * description, parameters JSON, notebook id and tags.
 */
using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Scripts;

public sealed class NewScriptRequest
{
    public required string Name { get; init; }

    public string? Description { get; init; }

    public required ScriptType ScriptType { get; init; }

    public required string Content { get; init; }

    public string? ParametersJson { get; init; }

    public Guid? NotebookId { get; init; }

    public List<string> Tags { get; init; } = [];
}
