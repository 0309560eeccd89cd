namespace TeldaNor.Core.Cloud;

/// <summary>
/// What the browser sign-in hands back; the server exchanges the code and needs the verifier and
/// the exact redirect address used, as PKCE requires.
/// </summary>
public sealed class GooglePkceAuthorization
{
    public string Code { get; set; } = string.Empty;

    public string CodeVerifier { get; set; } = string.Empty;

    public string RedirectUri { get; set; } = string.Empty;
}
