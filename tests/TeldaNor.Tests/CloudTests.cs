using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TeldaNor.Core.Cloud;
using TeldaNor.Core.Transfer;
using TeldaNor.Services.Cloud;

namespace TeldaNor.Tests;

/// <summary>
/// Runs the stand-in server (stubs/cloud, built beside the tests) on a free loopback port for one
/// test class, and stops it afterwards.
/// </summary>
public sealed class CloudStubServer : IDisposable
{
    private readonly Process _process;

    public CloudStubServer()
    {
        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        var testBin = new DirectoryInfo(AppContext.BaseDirectory);
        var root = testBin;
        while (!File.Exists(Path.Combine(root.FullName, "TeldaNor.sln")))
            root = root.Parent ?? throw new InvalidOperationException("TeldaNor.sln not found above " + AppContext.BaseDirectory);
        // Same configuration as the tests: .../bin/<Configuration>/net10.0/
        var dll = Path.Combine(root.FullName, "stubs", "cloud", "bin", testBin.Parent!.Name, "net10.0", "TeldaNor.CloudStub.dll");

        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, port.ToString()]) { UseShellExecute = false })!;
        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                http.GetAsync(BaseUrl + "/auth/config").GetAwaiter().GetResult().EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException) when (attempt < 150 && !_process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    public string BaseUrl { get; }

    public string UpdatesUrl => BaseUrl + "/updates";

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

public sealed class CloudTests : IClassFixture<CloudStubServer>
{
    private const string Password = "correct horse";
    private readonly string _url;
    private readonly TeldaNorCloudClient _cloud = new(new HttpClient { Timeout = TimeSpan.FromSeconds(90) });

    public CloudTests(CloudStubServer server) => _url = server.BaseUrl;

    [Fact]
    public async Task RegisterThenLoginGivesAWorkingSession()
    {
        var email = NewEmail();
        var registered = await _cloud.RegisterAsync(_url, email, Password);
        var login = await _cloud.LoginAsync(_url, email.ToUpperInvariant(), Password);

        Assert.Equal(email, login.Email);
        Assert.NotEqual(registered.Token, login.Token);
        var snapshot = await _cloud.DownloadSyncAsync(_url, login.Token);
        Assert.Empty(snapshot.Personal.Scripts);
    }

    [Fact]
    public async Task WrongPasswordFailsWithTheServersMessage()
    {
        var email = NewEmail();
        await _cloud.RegisterAsync(_url, email, Password);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _cloud.LoginAsync(_url, email, "wrong password"));
        Assert.Equal("Wrong email or password.", error.Message);
    }

    [Fact]
    public async Task UploadedPersonalAndTeamDocumentsComeBackInTheSnapshot()
    {
        var user = await _cloud.RegisterAsync(_url, NewEmail(), Password);
        var team = await _cloud.CreateTeamAsync(_url, user.Token, "Ops");

        await _cloud.UploadPersonalAsync(_url, user.Token, Document("Personal", "backup.sh"));
        await _cloud.UploadTeamAsync(_url, user.Token, team.Id, Document("Ops", "deploy.py"));
        var snapshot = await _cloud.DownloadSyncAsync(_url, user.Token);

        Assert.Equal("backup.sh", Assert.Single(snapshot.Personal.Scripts).Name);
        var cloudTeam = Assert.Single(snapshot.Teams);
        Assert.Equal((team.Id, "Ops", CloudTeamRole.Owner), (cloudTeam.TeamId, cloudTeam.Name, cloudTeam.Role));
        Assert.Equal("deploy.py", Assert.Single(cloudTeam.Document.Scripts).Name);
    }

    [Fact]
    public async Task TeamMembersAreAddedByEmailListedAndRemovedById()
    {
        var owner = await _cloud.RegisterAsync(_url, NewEmail(), Password);
        var colleague = await _cloud.RegisterAsync(_url, NewEmail(), Password);
        var team = await _cloud.CreateTeamAsync(_url, owner.Token, "Data");

        await _cloud.AddTeamMemberAsync(_url, owner.Token, team.Id, colleague.Email);
        var members = await _cloud.ListTeamMembersAsync(_url, owner.Token, team.Id);
        var added = Assert.Single(members, member => member.Email == colleague.Email);
        Assert.Equal(CloudTeamRole.Member, added.Role);

        await _cloud.RemoveTeamMemberAsync(_url, owner.Token, team.Id, added.UserId);
        Assert.DoesNotContain(await _cloud.ListTeamMembersAsync(_url, owner.Token, team.Id), member => member.Email == colleague.Email);
    }

    [Fact]
    public async Task UploadingToATeamOneIsNotInIsForbidden()
    {
        var owner = await _cloud.RegisterAsync(_url, NewEmail(), Password);
        var outsider = await _cloud.RegisterAsync(_url, NewEmail(), Password);
        var team = await _cloud.CreateTeamAsync(_url, owner.Token, "Private");

        await Assert.ThrowsAsync<CloudForbiddenException>(
            () => _cloud.UploadTeamAsync(_url, outsider.Token, team.Id, Document("Private", "x.sh")));
    }

    [Fact]
    public async Task GoogleCodeFromTheLoopbackRedirectSignsIn()
    {
        var config = await _cloud.GetAuthConfigAsync(_url);
        var verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var redirect = $"http://127.0.0.1:{CloudStubServer.FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();

        // The browser: follows Google's redirect to the loopback listener.
        using var browser = new HttpClient();
        var page = browser.GetAsync($"{_url}/google/authorize?client_id={config.GoogleClientId}&response_type=code"
            + $"&redirect_uri={Uri.EscapeDataString(redirect)}&code_challenge={challenge}&code_challenge_method=S256&state=s1");
        var context = await listener.GetContextAsync();
        var code = context.Request.QueryString["code"]!;
        context.Response.Close();
        await page;

        var result = await _cloud.LoginWithGoogleAsync(_url, new GooglePkceAuthorization { Code = code, CodeVerifier = verifier, RedirectUri = redirect });
        Assert.Equal("s1", context.Request.QueryString["state"]);
        Assert.Equal("google.user@example.com", result.Email);
        await _cloud.DownloadSyncAsync(_url, result.Token);
    }

    private static string NewEmail() => $"user-{Guid.NewGuid():N}@example.com";

    private static AppStateDocument Document(string teamName, string scriptName) => new()
    {
        Teams = [new AppStateTeam { Id = Guid.NewGuid(), Name = teamName }],
        Scripts = [new AppStateScript { Id = Guid.NewGuid(), Name = scriptName }]
    };
}
