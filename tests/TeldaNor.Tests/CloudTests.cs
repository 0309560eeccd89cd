using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TeldaNor.Core.Cloud;
using TeldaNor.Core.Transfer;
using TeldaNor.Desktop.Cloud;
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
        // The browser stand-in follows the authorize address's redirect to the loopback listener.
        var root = AppContext.BaseDirectory[..AppContext.BaseDirectory.IndexOf("tests", StringComparison.Ordinal)];
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "browser") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("TELDANOR_GOOGLE_AUTH_URL", _url + "/google/authorize");
        var config = await _cloud.GetAuthConfigAsync(_url);

        var authorization = await new GooglePkceSignIn().SignInAsync(config.GoogleClientId);
        var result = await _cloud.LoginWithGoogleAsync(_url, authorization);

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
