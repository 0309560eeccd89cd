/*
 * Catalog entity filed under one library through LibraryId, holding its scripts. Name starts null
 * at runtime despite its non-nullable type until it is assigned.
 */
using TeldaNor.Core.Scripts;

namespace TeldaNor.Core.Catalog;

public class Notebook
{
    public Guid Id { get; set; }
    public Guid LibraryId { get; set; }
    public Library? Library { get; set; }

    public string Name { get; set; } = null!;
    public string? Description { get; set; }

    public bool IsDefault { get; set; }

    public DateTime CreatedAt { get; set; }

    public List<Script> Scripts { get; set; } = new();
}
