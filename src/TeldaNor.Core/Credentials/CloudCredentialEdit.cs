using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Credentials;

/// <summary>
/// A credential loaded into the editor. Secrets are not sent back to the form: <see cref="Values"/>
/// holds the plain fields only, and <see cref="SavedSecretKeys"/> names the secret fields that have
/// a stored value, so the form can say "leave blank to keep the saved value".
/// </summary>
public sealed class CloudCredentialEdit
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public CloudProvider Provider { get; init; }

    public IReadOnlySet<string> SavedSecretKeys { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
}
