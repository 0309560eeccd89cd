using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Credentials;

/// <summary>A credential as lists show it, without any of its values.</summary>
public sealed class CloudCredentialOverview
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public CloudProvider Provider { get; init; }

    public string ProviderDisplay => CloudProviderNames.DisplayName(Provider);

    public DateTime UpdatedAt { get; init; }
}
