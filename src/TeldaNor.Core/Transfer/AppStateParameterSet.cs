namespace TeldaNor.Core.Transfer;

public sealed class AppStateParameterSet
{
    public Guid Id { get; set; }

    public string Name { get; set; } = null!;

    public string ValuesJson { get; set; } = "{}";

    public DateTime CreatedAt { get; set; }

    public DateTime LastUpdatedAt { get; set; }
}
