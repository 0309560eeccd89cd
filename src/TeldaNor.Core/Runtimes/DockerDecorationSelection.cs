namespace TeldaNor.Core.Runtimes;

/// <summary>
/// The extras baked into one image. Lists are kept normalized (trimmed, deduplicated, sorted) by
/// <see cref="DockerDecorationCatalog.Normalize"/>, so two selections compare item by item.
/// </summary>
public sealed class DockerDecorationSelection
{
    public static DockerDecorationSelection Empty { get; } = new();

    public IReadOnlyList<string> DecoratorIds { get; init; } = [];

    public IReadOnlyList<string> PipPackages { get; init; } = [];

    public IReadOnlyList<string> OsPackages { get; init; } = [];

    public bool IsEmpty => DecoratorIds.Count == 0 && PipPackages.Count == 0 && OsPackages.Count == 0;

    public bool Has(string id) => DecoratorIds.Contains(id, StringComparer.OrdinalIgnoreCase);

    /// <summary>One line for cards and pickers, e.g. "python, boto3, pip: requests".</summary>
    public string Display
    {
        get
        {
            var parts = new List<string>(DecoratorIds);
            if (PipPackages.Count > 0)
            {
                parts.Add("pip: " + string.Join(' ', PipPackages));
            }

            if (OsPackages.Count > 0)
            {
                parts.Add("OS: " + string.Join(' ', OsPackages));
            }

            return string.Join(", ", parts);
        }
    }
}
