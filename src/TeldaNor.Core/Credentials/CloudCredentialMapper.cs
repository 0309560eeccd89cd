using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;

namespace TeldaNor.Core.Credentials;

/// <summary>What one credential adds to a run.</summary>
public sealed record CloudCredentialEnvironment(
    IReadOnlyList<RunEnvironmentVariable> Variables,
    IReadOnlyList<RunSecretFile> Files);

/// <summary>
/// Turns a credential's values into what the provider's CLIs and SDKs read: environment variables,
/// and secret files for the values those tools take only as a file path (the OCI key and the Google
/// service-account JSON). Blank values are left out. File names carry the credential id, so two
/// credentials in one run do not overwrite each other's files.
/// </summary>
public static class CloudCredentialMapper
{
    public static CloudCredentialEnvironment Map(
        Guid credentialId,
        CloudProvider provider,
        IReadOnlyDictionary<string, string> values)
    {
        var variables = new List<RunEnvironmentVariable>();
        var files = new List<RunSecretFile>();

        void Variable(string name, string key)
        {
            if (values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                variables.Add(new RunEnvironmentVariable(name, value.Trim()));
            }
        }

        void SecretFile(string fileName, string environmentName, string key)
        {
            if (values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                files.Add(new RunSecretFile($"{credentialId:N}-{fileName}", value, environmentName));
            }
        }

        switch (provider)
        {
            case CloudProvider.Aws:
                Variable("AWS_ACCESS_KEY_ID", "accessKeyId");
                Variable("AWS_SECRET_ACCESS_KEY", "secretAccessKey");
                Variable("AWS_SESSION_TOKEN", "sessionToken");
                Variable("AWS_REGION", "region");
                Variable("AWS_DEFAULT_REGION", "region");
                break;
            case CloudProvider.Oci:
                Variable("OCI_CLI_TENANCY", "tenancy");
                Variable("OCI_CLI_USER", "user");
                Variable("OCI_CLI_FINGERPRINT", "fingerprint");
                Variable("OCI_CLI_REGION", "region");
                SecretFile("oci-api-key.pem", "OCI_CLI_KEY_FILE", "privateKey");
                break;
            case CloudProvider.Gcp:
                SecretFile("gcp-service-account.json", "GOOGLE_APPLICATION_CREDENTIALS", "serviceAccountJson");
                Variable("GOOGLE_CLOUD_PROJECT", "projectId");
                Variable("CLOUDSDK_CORE_PROJECT", "projectId");
                break;
            case CloudProvider.Azure:
                Variable("AZURE_TENANT_ID", "tenantId");
                Variable("AZURE_CLIENT_ID", "clientId");
                Variable("AZURE_CLIENT_SECRET", "clientSecret");
                Variable("AZURE_SUBSCRIPTION_ID", "subscriptionId");
                break;
        }

        return new CloudCredentialEnvironment(variables, files);
    }
}
