using System;
using System.Collections.Generic;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>All the facts needed to create a script (and optionally its first version),
/// whether it is typed in fresh or cloned from an existing one.</summary>
public sealed record NewScriptDraft(
    string Name,
    string Description,
    IReadOnlyList<string> Tags,
    ScriptType ScriptType,
    string Content,
    string ParametersJson,
    Guid? NotebookId,
    Guid? LibraryId = null,
    Guid? TeamId = null)
{
    /// <summary>Builds a draft for cloning <paramref name="script"/> at
    /// <paramref name="version"/>. The copy keeps the source's description, tags,
    /// parameters and notebook, and its name gets a " copy" suffix.
    /// <paramref name="scriptType"/> falls back to the source's own type; missing
    /// content becomes an empty string.</summary>
    public static NewScriptDraft From(Script script, ScriptVersion version,
        ScriptType? scriptType = null, Guid? libraryId = null, Guid? teamId = null) =>
        new(
            Name: script.Name + " copy",
            Description: script.Description,
            Tags: [.. script.Tags],
            ScriptType: scriptType ?? script.Type,
            Content: version.Content ?? string.Empty,
            ParametersJson: version.ParametersJson,
            NotebookId: script.NotebookId,
            libraryId,
            teamId);
}
