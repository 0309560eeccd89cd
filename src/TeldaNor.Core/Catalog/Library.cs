/*
 * Middle catalog tier: belongs to one team through TeamId, with an optional loaded Team, and holds
 * its notebooks.
 */
namespace TeldaNor.Core.Catalog;

public class Library
{
    public Guid Id { get; set; }
    public Guid TeamId { get; set; }
    public Team? Team { get; set; }

    public string Name { get; set; } = null!;
    public string? Description { get; set; }

    public bool IsDefault { get; set; }

    public DateTime CreatedAt { get; set; }

    public List<Notebook> Notebooks { get; set; } = new();
}
