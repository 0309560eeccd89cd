namespace TeldaNor.Core.Catalog;

/// <summary>
/// A team with its libraries and notebooks, as the catalog pages and pickers show it. ToString gives
/// the name because plain combo boxes show the item itself.
/// </summary>
public sealed class TeamTree
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public bool IsDefault { get; set; }
    public bool IsCloud { get; set; }
    public List<LibraryTree> Libraries { get; set; } = [];

    public override string ToString() => Name;
}

public sealed class LibraryTree
{
    public Guid Id { get; set; }
    public Guid TeamId { get; set; }
    public string Name { get; set; } = null!;
    public bool IsDefault { get; set; }
    public List<NotebookTree> Notebooks { get; set; } = [];

    public override string ToString() => Name;
}

public sealed class NotebookTree
{
    public Guid Id { get; set; }
    public Guid LibraryId { get; set; }
    public Guid TeamId { get; set; }
    public string Name { get; set; } = null!;
    public bool IsDefault { get; set; }

    public override string ToString() => Name;
}

/// <summary>
/// One notebook in a flat picker, labelled "Team / Library / Notebook".
/// </summary>
public sealed class NotebookPickerItem
{
    public Guid Id { get; set; }
    public Guid LibraryId { get; set; }
    public Guid TeamId { get; set; }
    public string Label { get; set; } = null!;

    public override string ToString() => Label;
}
