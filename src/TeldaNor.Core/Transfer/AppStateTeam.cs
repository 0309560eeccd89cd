namespace TeldaNor.Core.Transfer;

/// <summary>
/// A team with its libraries and notebooks; scripts point at a notebook through NotebookId.
/// </summary>
public sealed class AppStateTeam
{
    public Guid Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public bool IsDefault { get; set; }

    public bool IsCloud { get; set; }

    public DateTime CreatedAt { get; set; }

    public List<AppStateLibrary> Libraries { get; set; } = [];
}

public sealed class AppStateLibrary
{
    public Guid Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public bool IsDefault { get; set; }

    public DateTime CreatedAt { get; set; }

    public List<AppStateNotebook> Notebooks { get; set; } = [];
}

public sealed class AppStateNotebook
{
    public Guid Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public bool IsDefault { get; set; }

    public DateTime CreatedAt { get; set; }
}
