using TeldaNor.Core.Transfer;

namespace TeldaNor.Core.Cloud;

/// <summary>
/// Everything the server keeps for one user: the Personal document and one document per team
/// the user belongs to, so a single download brings local state up to date.
/// </summary>
public sealed class CloudSyncSnapshot
{
    public AppStateDocument Personal { get; set; } = new();

    public List<CloudTeamSnapshot> Teams { get; set; } = [];
}

/// <summary>
/// A cloud team as the snapshot carries it; the id is the server's and is kept locally.
/// </summary>
public sealed class CloudTeamSnapshot
{
    public Guid TeamId { get; set; }

    public string Name { get; set; } = string.Empty;

    public CloudTeamRole Role { get; set; }

    public AppStateDocument Document { get; set; } = new();
}
