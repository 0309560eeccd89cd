/*
 * Export form of a script with its full history. The script records its notebook, tags, times and
 * an optional deletion time, and holds lists of versions and parameter sets. Each version carries
 * its number, optional name, content, parameters JSON, change note and optional runtime id.
 */
using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Transfer;

public sealed class AppStateScript
{
    public Guid Id { get; set; }

    public Guid NotebookId { get; set; }

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public ScriptType Type { get; set; }

    public Guid? CurrentVersionId { get; set; }

    public List<string> Tags { get; set; } = [];

    public DateTime CreatedAt { get; set; }

    public DateTime LastUpdatedAt { get; set; }

    public DateTime? DeletedAt { get; set; }

    public List<AppStateScriptVersion> Versions { get; set; } = [];

    public List<AppStateParameterSet> ParameterSets { get; set; } = [];
}

public sealed class AppStateScriptVersion
{
    public Guid Id { get; set; }

    public int VersionNumber { get; set; }

    public string? VersionName { get; set; }

    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a version built without setting this flag counts as runnable.
    /// </summary>
    public bool IsRunnable { get; set; } = true;

    public string? ParametersJson { get; set; }

    public string? ChangeNote { get; set; }

    public Guid? RuntimeId { get; set; }

    public DateTime CreatedAt { get; set; }
}
