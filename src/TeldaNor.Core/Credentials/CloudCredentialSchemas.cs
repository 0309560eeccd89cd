using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Credentials;

/// <summary>
/// The form fields of each provider. The keys are the ones <see cref="CloudCredentialMapper"/> reads;
/// a key shared by two providers (region) keeps its value when the form switches between them.
/// </summary>
public static class CloudCredentialSchemas
{
    /// <summary>Every provider, because the editor's provider picker must find each one.</summary>
    public static IEnumerable<CloudProvider> Providers => Enum.GetValues<CloudProvider>();

    public static IEnumerable<CredentialFieldSpec> FieldsFor(CloudProvider provider) => provider switch
    {
        CloudProvider.Aws =>
        [
            new("accessKeyId", "Access key ID", IsRequired: true, Placeholder: "AKIA…"),
            new("secretAccessKey", "Secret access key", IsRequired: true, IsSecret: true),
            new("sessionToken", "Session token", IsSecret: true, Placeholder: "Only for temporary credentials"),
            new("region", "Region", Placeholder: "eu-west-1"),
        ],
        CloudProvider.Oci =>
        [
            new("tenancy", "Tenancy OCID", IsRequired: true, Placeholder: "ocid1.tenancy.oc1.."),
            new("user", "User OCID", IsRequired: true, Placeholder: "ocid1.user.oc1.."),
            new("fingerprint", "Key fingerprint", IsRequired: true),
            new("privateKey", "Private key (PEM)", IsRequired: true, IsSecret: true, IsMultiline: true, Placeholder: "-----BEGIN PRIVATE KEY-----"),
            new("region", "Region", IsRequired: true, Placeholder: "eu-frankfurt-1"),
        ],
        CloudProvider.Gcp =>
        [
            new("serviceAccountJson", "Service account key (JSON)", IsRequired: true, IsSecret: true, IsMultiline: true, Placeholder: "{ \"type\": \"service_account\", … }"),
            new("projectId", "Project ID"),
        ],
        CloudProvider.Azure =>
        [
            new("tenantId", "Tenant ID", IsRequired: true),
            new("clientId", "Client ID", IsRequired: true),
            new("clientSecret", "Client secret", IsRequired: true, IsSecret: true),
            new("subscriptionId", "Subscription ID"),
        ],
        _ => []
    };
}
