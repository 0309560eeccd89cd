/*
 * Flat read model of a script for list views. It carries the names of its notebook, library and
 * team plus computed display strings, which ScriptListQuery uses for searching and sorting.
 */
using TeldaNor.Core.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TeldaNor.Core.Scripts;

public class ScriptOverview : INotifyPropertyChanged
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
    public ScriptType Type { get; set; }
    public string? Description { get; set; }
    public DateTime LastUpdatedAt { get; set; }
    public DateTime LastActivityAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public string LastActivityDisplay { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = [];
    public Guid NotebookId { get; set; }
    public string NotebookName { get; set; } = string.Empty;
    public Guid LibraryId { get; set; }
    public string LibraryName { get; set; } = string.Empty;
    public Guid TeamId { get; set; }
    public string TeamName { get; set; } = string.Empty;

    /// <summary>
    /// Converts to local time, then formats with the current culture's general short pattern. It is
    /// empty when DeletedAt is null.
    /// </summary>
    public string DeletedDisplay => DeletedAt is { } deletedAt
        ? $"Deleted {deletedAt.ToLocalTime():g}"
        : string.Empty;


    public string LocationDisplay => $"{TeamName} / {LibraryName} / {NotebookName}";

    /// <summary>
    /// Joins with a comma and space, so ["a", "b"] gives "a, b". An empty or null list gives an
    /// empty string.
    /// </summary>
    public string TagsDisplay => Tags is { Count: > 0 } ? string.Join(", ", Tags) : string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public override string ToString()
    {
        return Name;
    }
}
