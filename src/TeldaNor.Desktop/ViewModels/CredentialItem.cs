/*
 * A read-only wrapper exposing a credential overview for list binding. UpdatedAt is converted to
 * local time and shown in the current culture's short date and time format.
 */
using TeldaNor.Core.Credentials;
using TeldaNor.Core.Enums;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// Credential entry shown in the Credentials tab provider lists.
/// </summary>
public sealed class CredentialItem
{
    public CredentialItem(CloudCredentialOverview credential)
    {
        Credential = credential;
    }

    public CloudCredentialOverview Credential { get; }

    public Guid Id => Credential.Id;

    public string Name => Credential.Name;

    public string ProviderDisplay => Credential.ProviderDisplay;

    public CloudProvider Provider => Credential.Provider;

    public string UpdatedDisplay => Credential.UpdatedAt.ToLocalTime().ToString("g");
}
