namespace TeldaNor.Core.Runtimes;

/// <summary>
/// Chooses the package manager commands used when decorating an image.
/// </summary>
public enum DockerPackageFamily
{
    Alpine,
    Debian,
}

/// <summary>Identifiers of the optional, selectable tooling a user can bake into a Docker runtime image.</summary>
public static class DockerDecoratorIds
{
    /// <summary>
    /// These ids are stored in decoration selections, so renaming one orphans saved choices.
    /// </summary>
    public const string Python = "python";
    public const string AwsCli = "awscli";
    public const string Boto3 = "boto3";
}
