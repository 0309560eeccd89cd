using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TeldaNor.Core.Cloud;

namespace TeldaNor.Desktop.Cloud;

/// <summary>
/// Google sign-in for a desktop app (OAuth code flow with PKCE): the system browser shows Google's
/// page and sends the code back to a listener on a free loopback port. The code, the verifier and
/// the redirect address go to TeldaNor Cloud, which exchanges them, so no secret lives here.
/// </summary>
public sealed class GooglePkceSignIn
{
    /// <summary>
    /// Google's authorize address; TELDANOR_GOOGLE_AUTH_URL points it elsewhere (a stand-in).
    /// </summary>
    private static string AuthorizeUrl =>
        Environment.GetEnvironmentVariable("TELDANOR_GOOGLE_AUTH_URL") ?? "https://accounts.google.com/o/oauth2/v2/auth";

    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    public async Task<GooglePkceAuthorization> SignInAsync(string? clientId)
    {
        if (string.IsNullOrWhiteSpace(clientId))
            throw new InvalidOperationException("TeldaNor Cloud does not offer Google sign-in.");

        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        var redirectUri = $"http://127.0.0.1:{FreeLoopbackPort()}/";

        using var listener = new HttpListener();
        listener.Prefixes.Add(redirectUri);
        listener.Start();

        var url = AuthorizeUrl
            + "?client_id=" + Uri.EscapeDataString(clientId)
            + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
            + "&response_type=code&scope=" + Uri.EscapeDataString("openid email")
            + "&code_challenge=" + challenge
            + "&code_challenge_method=S256"
            + "&state=" + state;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        // The redirect back is the first request; a state other than ours is not our sign-in.
        var context = await listener.GetContextAsync().WaitAsync(Timeout);
        var query = context.Request.QueryString;
        var code = query["state"] == state ? query["code"] : null;
        await RespondAsync(context, code is null
            ? "Google sign-in failed. You can close this window."
            : "Signed in. You can close this window and return to TeldaNor.");
        if (code is null)
            throw new InvalidOperationException("Google sign-in failed: " + (query["error"] ?? "no code returned") + ".");

        return new GooglePkceAuthorization { Code = code, CodeVerifier = verifier, RedirectUri = redirectUri };
    }

    private static async Task RespondAsync(HttpListenerContext context, string text)
    {
        var bytes = Encoding.UTF8.GetBytes($"<html><body><p>{WebUtility.HtmlEncode(text)}</p></body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
