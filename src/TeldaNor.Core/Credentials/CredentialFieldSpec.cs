namespace TeldaNor.Core.Credentials;

/// <summary>
/// One field of a provider's credential form. <see cref="Key"/> is the name the value is stored
/// under; secret fields are masked in the form and never sent back to it.
/// </summary>
public sealed record CredentialFieldSpec(
    string Key,
    string Label,
    bool IsRequired = false,
    bool IsSecret = false,
    bool IsMultiline = false,
    string? Placeholder = null);
