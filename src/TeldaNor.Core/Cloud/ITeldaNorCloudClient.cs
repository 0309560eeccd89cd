/*
 * Declares the client for a remote cloud service. It reads auth configuration, registers or logs
 * in by email and password or by a Google PKCE authorization, and uploads personal or per-team app
 * state documents. It also downloads a sync snapshot and manages cloud teams and their members.
 * Every call takes the service base URL as an argument, and every call except the auth ones also
 * takes a token string.
 */
using TeldaNor.Core.Transfer;

namespace TeldaNor.Core.Cloud;

public enum CloudTeamRole
{
    /// <summary>
    /// Owner is zero, so it is the enum's default value.
    /// </summary>
    Owner = 0,
    Member = 1
}

public interface ITeldaNorCloudClient
{
    Task<CloudAuthConfig> GetAuthConfigAsync(string baseUrl, CancellationToken cancellationToken = default);

    Task<CloudAuthResult> RegisterAsync(
        string baseUrl,
        string email,
        string password,
        CancellationToken cancellationToken = default);

    Task<CloudAuthResult> LoginAsync(
        string baseUrl,
        string email,
        string password,
        CancellationToken cancellationToken = default);

    Task<CloudAuthResult> LoginWithGoogleAsync(
        string baseUrl,
        GooglePkceAuthorization authorization,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The personal upload carries no team id; UploadTeamAsync below targets one team by id.
    /// </summary>
    Task UploadPersonalAsync(
        string baseUrl,
        string token,
        AppStateDocument document,
        CancellationToken cancellationToken = default);

    Task UploadTeamAsync(
        string baseUrl,
        string token,
        Guid teamId,
        AppStateDocument document,
        CancellationToken cancellationToken = default);

    Task<CloudSyncSnapshot> DownloadSyncAsync(
        string baseUrl,
        string token,
        CancellationToken cancellationToken = default);

    Task<CloudTeamInfo> CreateTeamAsync(
        string baseUrl,
        string token,
        string name,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CloudTeamMemberInfo>> ListTeamMembersAsync(
        string baseUrl,
        string token,
        Guid teamId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Members are added by email but removed by user Guid, so removal needs an id from
    /// ListTeamMembersAsync.
    /// </summary>
    Task AddTeamMemberAsync(
        string baseUrl,
        string token,
        Guid teamId,
        string email,
        CancellationToken cancellationToken = default);

    Task RemoveTeamMemberAsync(
        string baseUrl,
        string token,
        Guid teamId,
        Guid userId,
        CancellationToken cancellationToken = default);
}
