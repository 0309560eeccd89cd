namespace TeldaNor.Core.Cloud;

/// <summary>
/// A team as the server created it; its id becomes the local team's id.
/// </summary>
public sealed class CloudTeamInfo
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public CloudTeamRole Role { get; set; }
}

/// <summary>
/// A team member; the user id is what removal takes.
/// </summary>
public sealed class CloudTeamMemberInfo
{
    public Guid UserId { get; set; }

    public string Email { get; set; } = string.Empty;

    public CloudTeamRole Role { get; set; }
}
