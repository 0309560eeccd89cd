/*
 * Export shapes for Docker images: one pairs an image with its base image, and the other records
 * an image's decorators JSON, which defaults to an empty array, and its pip and OS package lists.
 */
namespace TeldaNor.Core.Transfer;

public sealed class AppStateDockerBaseImage
{
    public string Image { get; set; } = null!;

    public string BaseImage { get; set; } = null!;
}

public sealed class AppStateDockerDecoration
{
    public string Image { get; set; } = null!;

    public string DecoratorsJson { get; set; } = "[]";

    public string PipPackages { get; set; } = string.Empty;

    public string OsPackages { get; set; } = string.Empty;
}
