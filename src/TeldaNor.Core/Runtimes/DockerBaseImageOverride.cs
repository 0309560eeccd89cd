namespace TeldaNor.Core.Runtimes;

/// <summary>
/// A user's replacement for a catalog image's default base image; the row's absence means the
/// default.
/// </summary>
public class DockerBaseImageOverride
{
    public string Image { get; set; } = null!;

    public string BaseImage { get; set; } = null!;
}
