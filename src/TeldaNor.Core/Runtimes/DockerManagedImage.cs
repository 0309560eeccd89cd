using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Runtimes;

/// <summary>
/// A catalog image together with its local build state and the user's base image and
/// decorations.
/// </summary>
public sealed class DockerManagedImage
{
    public string Name { get; init; } = string.Empty;

    public string Image { get; init; } = string.Empty;

    public ScriptType ScriptType { get; init; }

    public string ContextFolder { get; init; } = string.Empty;

    public string DefaultBaseImage { get; init; } = string.Empty;

    public string BaseImage { get; init; } = string.Empty;

    public bool IsCustom { get; init; }

    public bool IsPresent { get; init; }

    public bool CanBuild { get; init; }

    public string? ImageId { get; init; }

    public string? Size { get; init; }

    public string? Created { get; init; }

    public DockerDecorationSelection Decorations { get; init; } = DockerDecorationSelection.Empty;

    /// <summary>The card's fallback status line when no build has run in this session.</summary>
    public string StatusDisplay => IsPresent ? "Present" : CanBuild ? "Not built" : "No Dockerfile";

    /// <summary>The kind summary, e.g. "Python scripts".</summary>
    public string DetailsDisplay => $"{ScriptType} scripts";

    public bool HasDecorations => !Decorations.IsEmpty;

    public string DecorationsDisplay => HasDecorations ? Decorations.Display : "No extras";
}
