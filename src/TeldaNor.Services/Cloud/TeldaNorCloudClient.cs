/*
 * Maps each cloud operation to one HTTP call: the public methods pick a verb, a path relative to
 * the given base URL, an optional bearer token and an optional body, and pass them to
 * SendCheckedAsync, which builds the request, sends it and turns any non-success status into an
 * exception. Calls with a result deserialize the JSON body into their type, and calls without one
 * only dispose the response. The auth calls (config, register, login, Google) send no token, while
 * the sync and team calls pass the caller's token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TeldaNor.Core.Cloud;
using TeldaNor.Core.Transfer;

namespace TeldaNor.Services.Cloud;

/// <summary>
/// JSON over HTTP to TeldaNor Cloud. Network failures surface as HttpRequestException and
/// timeouts as TaskCanceledException, as HttpClient raises them; a refused team call (403) is a
/// CloudForbiddenException, so sync can drop that team; any other failure carries the server's own
/// message, which the pages show as it is.
/// </summary>
public sealed class TeldaNorCloudClient : ITeldaNorCloudClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and they are used
    /// both for request bodies and for answers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    public TeldaNorCloudClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// A GET with neither token nor body, so the request carries no Authorization header and no
    /// content.
    /// </summary>
    public Task<CloudAuthConfig> GetAuthConfigAsync(string baseUrl, CancellationToken cancellationToken = default)
        => SendAsync<CloudAuthConfig>(HttpMethod.Get, baseUrl, "auth/config", null, null, cancellationToken);

    public Task<CloudAuthResult> RegisterAsync(
        string baseUrl,
        string email,
        string password,
        CancellationToken cancellationToken = default)
        => SendAsync<CloudAuthResult>(HttpMethod.Post, baseUrl, "auth/register", null, new { email, password }, cancellationToken);

    public Task<CloudAuthResult> LoginAsync(
        string baseUrl,
        string email,
        string password,
        CancellationToken cancellationToken = default)
        => SendAsync<CloudAuthResult>(HttpMethod.Post, baseUrl, "auth/login", null, new { email, password }, cancellationToken);

    public Task<CloudAuthResult> LoginWithGoogleAsync(
        string baseUrl,
        GooglePkceAuthorization authorization,
        CancellationToken cancellationToken = default)
        => SendAsync<CloudAuthResult>(HttpMethod.Post, baseUrl, "auth/google", null, authorization, cancellationToken);

    public Task UploadPersonalAsync(
        string baseUrl,
        string token,
        AppStateDocument document,
        CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Put, baseUrl, "sync/personal", token, document, cancellationToken);

    public Task UploadTeamAsync(
        string baseUrl,
        string token,
        Guid teamId,
        AppStateDocument document,
        CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Put, baseUrl, $"teams/{teamId}/document", token, document, cancellationToken);

    public Task<CloudSyncSnapshot> DownloadSyncAsync(
        string baseUrl,
        string token,
        CancellationToken cancellationToken = default)
        => SendAsync<CloudSyncSnapshot>(HttpMethod.Get, baseUrl, "sync", token, null, cancellationToken);

    public Task<CloudTeamInfo> CreateTeamAsync(
        string baseUrl,
        string token,
        string name,
        CancellationToken cancellationToken = default)
        => SendAsync<CloudTeamInfo>(HttpMethod.Post, baseUrl, "teams", token, new { name }, cancellationToken);

    /// <summary>
    /// Awaited here because a Task of List is not a Task of IReadOnlyList; the list itself is
    /// returned as that interface.
    /// </summary>
    public async Task<IReadOnlyList<CloudTeamMemberInfo>> ListTeamMembersAsync(
        string baseUrl,
        string token,
        Guid teamId,
        CancellationToken cancellationToken = default)
        => await SendAsync<List<CloudTeamMemberInfo>>(HttpMethod.Get, baseUrl, $"teams/{teamId}/members", token, null, cancellationToken);

    public Task AddTeamMemberAsync(
        string baseUrl,
        string token,
        Guid teamId,
        string email,
        CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, baseUrl, $"teams/{teamId}/members", token, new { email }, cancellationToken);

    public Task RemoveTeamMemberAsync(
        string baseUrl,
        string token,
        Guid teamId,
        Guid userId,
        CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Delete, baseUrl, $"teams/{teamId}/members/{userId}", token, null, cancellationToken);

    /// <summary>
    /// Fails with InvalidOperationException when the body deserializes to null, for example a
    /// literal JSON null.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string baseUrl,
        string path,
        string? token,
        object? body,
        CancellationToken cancellationToken)
    {
        using var response = await SendCheckedAsync(method, baseUrl, path, token, body, cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("TeldaNor Cloud sent an empty answer.");
    }

    /// <summary>
    /// Used for calls whose answer is not read: the response is disposed as soon as its status has
    /// passed the check.
    /// </summary>
    private async Task SendAsync(
        HttpMethod method,
        string baseUrl,
        string path,
        string? token,
        object? body,
        CancellationToken cancellationToken)
    {
        using var response = await SendCheckedAsync(method, baseUrl, path, token, body, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendCheckedAsync(
        HttpMethod method,
        string baseUrl,
        string path,
        string? token,
        object? body,
        CancellationToken cancellationToken)
    {
        // TrimEnd keeps a single slash at the join: a base ending in "/v1/" and the path "sync"
        // give "/v1/sync", not "/v1//sync".
        using var request = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + "/" + path);
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);

        var response = await _http.SendAsync(request, cancellationToken);
        // A successful response goes back undisposed; the SendAsync overloads own it and dispose
        // it with their using.
        if (response.IsSuccessStatusCode)
            return response;

        // A failed response is disposed here, after its body has been read for the message.
        using (response)
        {
            var message = await ReadErrorAsync(response, cancellationToken);
            // Only 403 becomes CloudForbiddenException; every other failing status, 401 and 404
            // included, becomes InvalidOperationException with the same kind of message.
            if (response.StatusCode == HttpStatusCode.Forbidden)
                throw new CloudForbiddenException(message);
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// The server explains failures as {"error": "..."}; without one the status is described.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Read as a string first, so the text can be tried as JSON while a parse failure still
        // leaves the status line to fall back on.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        try
        {
            using var json = JsonDocument.Parse(text);
            // The message is used only when the root is an object whose "error" holds a non-empty
            // string; an empty string or a missing property falls through.
            if (json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("error", out var error)
                && error.GetString() is { Length: > 0 } message)
                return message;
        }
        catch (JsonException)
        {
            // Not JSON: fall through to the status line.
        }

        // For example, a 404 with reason "Not Found" gives "TeldaNor Cloud answered 404 Not
        // Found."
        return $"TeldaNor Cloud answered {(int)response.StatusCode} {response.ReasonPhrase}.";
    }
}
