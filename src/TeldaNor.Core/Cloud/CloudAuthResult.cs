namespace TeldaNor.Core.Cloud;

/// <summary>
/// A successful sign-in: the account's email and the session token later calls send as bearer.
/// </summary>
public sealed class CloudAuthResult
{
    public string Email { get; set; } = string.Empty;

    public string Token { get; set; } = string.Empty;
}
