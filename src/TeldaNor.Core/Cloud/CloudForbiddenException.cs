namespace TeldaNor.Core.Cloud;

/// <summary>
/// The server refused a team call (HTTP 403): the user is no longer a member, so sync drops the
/// local copy of that team.
/// </summary>
public sealed class CloudForbiddenException : Exception
{
    public CloudForbiddenException(string message)
        : base(message)
    {
    }
}
