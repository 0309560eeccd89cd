using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Credentials;

/// <summary>
/// Creates a credential when <see cref="Id"/> is null, otherwise updates it. <see cref="Values"/>
/// carries every field of the provider's schema; a blank secret on an update keeps the saved value.
/// </summary>
public sealed class SaveCloudCredentialRequest
{
    public Guid? Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public CloudProvider Provider { get; init; }

    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
}
