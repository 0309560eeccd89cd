/*
 * Entity model for a script in a notebook. It holds the script's name, type, tags and timestamps,
 * plus child lists of versions, runs and parameter sets.
 */
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Enums;
using System;
using System.Collections.Generic;

namespace TeldaNor.Core.Scripts;

/// <summary>
/// Script definition and metadata. Versions, runs, and parameter sets are child collections.
/// </summary>
public class Script
{
    public Guid Id { get; set; }
    public Guid NotebookId { get; set; }
    public Notebook? Notebook { get; set; }
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public ScriptType Type { get; set; }

    /// <summary>Current active version.</summary>
    public Guid? CurrentVersionId { get; set; }
    /// <summary>
    /// Navigation for CurrentVersionId. The class does not keep the two in step, so code that
    /// changes one must set the other.
    /// </summary>
    public ScriptVersion? CurrentVersion { get; set; }

    public List<string> Tags { get; set; } = [];

    public DateTime CreatedAt { get; set; }
    public DateTime LastUpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }

    /// <summary>
    /// These collections start empty, so they are non-null unless someone assigns null.
    /// </summary>
    public List<ScriptVersion> Versions { get; set; } = [];
    public List<ScriptRun> Runs { get; set; } = [];
    public List<ScriptParameterSet> ParameterSets { get; set; } = [];
}
