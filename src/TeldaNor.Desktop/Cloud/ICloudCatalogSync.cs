/*
 * Contract for catalog cloud sync: start it, signal changes, or sync now for a result.
 */
#nullable enable

using System.Threading.Tasks;

namespace TeldaNor.Desktop.Cloud;

public interface ICloudCatalogSync
{
    Task<CloudCatalogSyncResult> SyncNowAsync();
    void NotifyChanged();
    void Start();
}
