namespace TeldaNor.Core.Enums;

/// <summary>
/// Names shown for each <see cref="CloudProvider"/>, kept apart from the enum so the stored numbers
/// stay plain.
/// </summary>
public static class CloudProviderNames
{
    public static string DisplayName(CloudProvider provider) => provider switch
    {
        CloudProvider.Aws => "AWS",
        CloudProvider.Oci => "Oracle Cloud (OCI)",
        CloudProvider.Gcp => "Google Cloud",
        CloudProvider.Azure => "Azure",
        _ => provider.ToString()
    };
}
