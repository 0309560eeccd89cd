/*
 * Declares export and import of application state as an AppStateDocument, covering everything, the
 * personal part only, or one team. Each form works either as an object or through a stream.
 * Imports return an AppStateImportResult, and one overload takes options. A cloud sync snapshot is
 * applied with the same result type.
 */
namespace TeldaNor.Core.Transfer;

public interface IAppStateService
{
    Task<AppStateDocument> ExportAsync(CancellationToken cancellationToken = default);

    Task ExportToStreamAsync(Stream stream, CancellationToken cancellationToken = default);

    Task<AppStateDocument> ExportPersonalAsync(CancellationToken cancellationToken = default);

    Task ExportPersonalToStreamAsync(Stream stream, CancellationToken cancellationToken = default);

    Task<AppStateDocument> ExportTeamAsync(Guid teamId, CancellationToken cancellationToken = default);

    Task ExportTeamToStreamAsync(Guid teamId, Stream stream, CancellationToken cancellationToken = default);

    Task<AppStateImportResult> ImportAsync(AppStateDocument document, CancellationToken cancellationToken = default);

    Task<AppStateImportResult> ImportAsync(
        AppStateDocument document,
        AppStateImportOptions options,
        CancellationToken cancellationToken = default);

    Task<AppStateImportResult> ImportFromStreamAsync(Stream stream, CancellationToken cancellationToken = default);

    Task<AppStateImportResult> ImportPersonalFromStreamAsync(Stream stream, CancellationToken cancellationToken = default);

    /// <summary>
    /// Team import takes no team id, unlike ExportTeamAsync.
    /// </summary>
    Task<AppStateImportResult> ImportTeamFromStreamAsync(Stream stream, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the snapshot type returned by the cloud client's DownloadSyncAsync.
    /// </summary>
    Task<AppStateImportResult> ApplyCloudSyncAsync(Cloud.CloudSyncSnapshot snapshot, CancellationToken cancellationToken = default);
}
