namespace TeldaNor.Core.Runtimes;

/// <summary>
/// The saved decoration selection of one catalog image. Packages are stored space-separated.
/// </summary>
public class DockerImageDecoration
{
    public string Image { get; set; } = null!;

    /// <summary>
    /// Defaults to an empty JSON array, so an unset value still parses as JSON.
    /// </summary>
    public string DecoratorsJson { get; set; } = "[]";

    public string PipPackages { get; set; } = string.Empty;

    public string OsPackages { get; set; } = string.Empty;
}
