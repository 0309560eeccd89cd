using TeldaNor.Core.Enums;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// Selectable cloud provider with its display name.
/// </summary>
public sealed class CloudProviderOption
{
    public CloudProviderOption(CloudProvider provider)
    {
        Provider = provider;
        // The display name is resolved once at construction, not per read.
        Name = CloudProviderNames.DisplayName(provider);
    }

    public CloudProvider Provider { get; }

    public string Name { get; }

    /// <summary>
    /// Returning Name lets controls that display an item with ToString show the provider's display
    /// name.
    /// </summary>
    public override string ToString() => Name;
}
