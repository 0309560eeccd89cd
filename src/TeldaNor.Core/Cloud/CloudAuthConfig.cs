namespace TeldaNor.Core.Cloud;

/// <summary>
/// Sign-in options the server publishes, so the desktop needs no Google client id of its own.
/// </summary>
public sealed class CloudAuthConfig
{
    public string? GoogleClientId { get; set; }
}
