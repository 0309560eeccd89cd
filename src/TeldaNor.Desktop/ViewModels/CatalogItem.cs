using System.Runtime.CompilerServices;

namespace TeldaNor.Desktop.ViewModels;

public enum CatalogItemKind { Team, Library, Notebook }

/// <summary>
/// Tracks one image's build lifecycle; NeedsRebuild marks an image built before but now stale.
/// </summary>
public enum DockerImageBuildStatus
{
    NotBuilt,
    NeedsRebuild,
    Building,
    Succeeded,
    Failed
}
