/*
 * Declares storage of cloud provider credentials keyed by Guid. It lists overviews, loads an edit
 * view, reads the stored values and provider, and saves or deletes entries.
 */
using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Credentials;

public interface ICloudCredentialService
{
    Task<IReadOnlyList<CloudCredentialOverview>> ListAsync(CancellationToken cancellationToken = default);

    Task<CloudCredentialEdit> GetForEditAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Values come back as a string-to-string map rather than a typed object.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> GetValuesAsync(Guid id, CancellationToken cancellationToken = default);

    Task<CloudProvider> GetProviderAsync(Guid id, CancellationToken cancellationToken = default);

    Task<CloudCredentialOverview> SaveAsync(SaveCloudCredentialRequest request, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
