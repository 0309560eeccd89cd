/*
 * Top catalog tier holding its libraries, with separate default and cloud flags. Name starts null
 * until assigned.
 */
namespace TeldaNor.Core.Catalog;

public class Team
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public string? Description { get; set; }

    public bool IsDefault { get; set; }
    public bool IsCloud { get; set; }

    public DateTime CreatedAt { get; set; }

    public List<Library> Libraries { get; set; } = new();
}
