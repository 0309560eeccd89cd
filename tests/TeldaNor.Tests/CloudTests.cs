/*
 * Exercises the cloud client against a server process built from stubs/cloud, which
 * CloudStubServer starts once per test class on a free loopback port and polls until /auth/config
 * answers. The tests share that server through IClassFixture and register fresh users with
 * GUID-based emails, so accounts from different tests never collide. The Google sign-in test and
 * the sync test change PATH or TELDANOR_* variables, which is why the class sits in the headless
 * collection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Cloud;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;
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
    /// <summary>
    /// The server process, which Dispose kills together with any children it started.
    /// </summary>
    private readonly Process _process;

    public CloudStubServer()
    {
        // The port is chosen before launch and passed on the command line, so BaseUrl is known
        // before the server is up.
        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        var testBin = new DirectoryInfo(AppContext.BaseDirectory);
        var root = testBin;
        // Walks up from the test's output folder until a folder holds TeldaNor.sln; the Parent of
        // the root is null, which throws.
        while (!File.Exists(Path.Combine(root.FullName, "TeldaNor.sln")))
            root = root.Parent ?? throw new InvalidOperationException("TeldaNor.sln not found above " + AppContext.BaseDirectory);
        // Same configuration as the tests: .../bin/<Configuration>/net10.0/
        var dll = Path.Combine(root.FullName, "stubs", "cloud", "bin", testBin.Parent!.Name, "net10.0", "TeldaNor.CloudStub.dll");

        // Runs the dll through the dotnet host with the port as its one argument.
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, port.ToString()]) { UseShellExecute = false })!;
        using var http = new HttpClient();
        // Polls every 200 ms; a refused connection or a failing status throws
        // HttpRequestException, which the filter swallows only while attempt is below 150 and the
        // process is alive, so after about 30 seconds, or as soon as the server exits, the
        // exception escapes the constructor.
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
        // Kills the whole process tree and waits for the exit before releasing the Process handle.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the operating system assign a free port; LocalEndpoint holds the
        // assigned number after Start, and Stop frees it for the server to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>
/// In the collection of the tests that set process-wide variables: Google sign-in and the program's
/// cloud session read their addresses from TELDANOR_* and the browser from PATH.
/// </summary>
[Collection(HeadlessCollection.Name)]
public sealed class CloudTests(CloudStubServer server, HeadlessFixture headless) : IClassFixture<CloudStubServer>
{
    private const string Password = "correct horse";
    private readonly string _url = server.BaseUrl;
    /// <summary>
    /// One client for the class; every call takes the server address as an argument, so the client
    /// holds no per-server state.
    /// </summary>
    private readonly TeldaNorCloudClient _cloud = new(new HttpClient { Timeout = TimeSpan.FromSeconds(90) });

    [Fact]
    public async Task RegisterThenLoginGivesAWorkingSession()
    {
        var email = NewEmail();
        await _cloud.RegisterAsync(_url, email, Password);
        var login = await _cloud.LoginAsync(_url, email, Password);

        Assert.Equal(email, login.Email);
        var snapshot = await _cloud.DownloadSyncAsync(_url, login.Token);
        // A newly registered account downloads a snapshot whose personal document has no scripts.
        Assert.Empty(snapshot.Personal.Scripts);
    }

    [Fact]
    public async Task WrongPasswordFailsWithTheServersMessage()
    {
        var email = NewEmail();
        await _cloud.RegisterAsync(_url, email, Password);

        // The client raises the server's error text as the message of an
        // InvalidOperationException.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _cloud.LoginAsync(_url, email, "wrong password"));
        Assert.Equal("Wrong email or password.", error.Message);
    }

    [Fact]
    public async Task UploadedPersonalAndTeamDocumentsComeBackInTheSnapshot()
    {
        var user = await _cloud.RegisterAsync(_url, NewEmail(), Password);
        // The registering user creates the team and may then upload its document, as the next
        // steps rely on.
        var team = await _cloud.CreateTeamAsync(_url, user.Token, "Ops");

        await _cloud.UploadPersonalAsync(_url, user.Token, Document("Personal", "backup.sh"));
        await _cloud.UploadTeamAsync(_url, user.Token, team.Id, Document("Ops", "deploy.py"));
        var snapshot = await _cloud.DownloadSyncAsync(_url, user.Token);

        Assert.Equal("backup.sh", Assert.Single(snapshot.Personal.Scripts).Name);
        var cloudTeam = Assert.Single(snapshot.Teams);
        Assert.Equal((team.Id, "Ops"), (cloudTeam.TeamId, cloudTeam.Name));
        Assert.Equal("deploy.py", Assert.Single(cloudTeam.Document.Scripts).Name);
    }

    [Fact]
    public async Task TeamMembersAreAddedByEmailListedAndRemovedById()
    {
        var owner = await _cloud.RegisterAsync(_url, NewEmail(), Password);
        var colleague = await _cloud.RegisterAsync(_url, NewEmail(), Password);
        var team = await _cloud.CreateTeamAsync(_url, owner.Token, "Data");

        // Members are added by email, but removal needs the UserId, which is read back from the
        // member list.
        await _cloud.AddTeamMemberAsync(_url, owner.Token, team.Id, colleague.Email);
        var members = await _cloud.ListTeamMembersAsync(_url, owner.Token, team.Id);
        var added = Assert.Single(members, member => member.Email == colleague.Email);

        await _cloud.RemoveTeamMemberAsync(_url, owner.Token, team.Id, added.UserId);
        Assert.DoesNotContain(await _cloud.ListTeamMembersAsync(_url, owner.Token, team.Id), member => member.Email == colleague.Email);
    }

    [Fact]
    public async Task UploadingToATeamOneIsNotInIsForbidden()
    {
        var owner = await _cloud.RegisterAsync(_url, NewEmail(), Password);
        var outsider = await _cloud.RegisterAsync(_url, NewEmail(), Password);
        var team = await _cloud.CreateTeamAsync(_url, owner.Token, "Private");

        // A user who is not a member of the team gets CloudForbiddenException rather than a
        // general failure.
        await Assert.ThrowsAsync<CloudForbiddenException>(
            () => _cloud.UploadTeamAsync(_url, outsider.Token, team.Id, Document("Private", "x.sh")));
    }

    [Fact]
    public async Task GoogleCodeFromTheLoopbackRedirectSignsIn()
    {
        // The browser stand-in follows the authorize address's redirect to the loopback listener.
        var root = AppContext.BaseDirectory[..AppContext.BaseDirectory.IndexOf("tests", StringComparison.Ordinal)];
        // With stubs/browser first on PATH, the sign-in opens the browser found there, and
        // TELDANOR_GOOGLE_AUTH_URL sends it to the test server's authorize address; the redirect
        // then reaches GooglePkceSignIn's loopback listener.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "browser") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("TELDANOR_GOOGLE_AUTH_URL", _url + "/google/authorize");
        // The Google client id is read from the server's auth config.
        var config = await _cloud.GetAuthConfigAsync(_url);

        var authorization = await new GooglePkceSignIn().SignInAsync(config.GoogleClientId);
        // The authorization captured from the loopback redirect is exchanged for a session.
        var result = await _cloud.LoginWithGoogleAsync(_url, authorization);

        Assert.Equal("google.user@example.com", result.Email);
        // A download with the returned token must succeed, which proves the token is a working
        // session.
        await _cloud.DownloadSyncAsync(_url, result.Token);
    }

    [Fact]
    public Task SyncNowSendsPersonalScriptsUpAndBringsASharedTeamDown() => headless.Dispatch(async () =>
    {
        await using var services = new ProgramServices();
        // Set after ProgramServices, whose constructor points TELDANOR_CLOUD_URL at a port where
        // nothing listens, so the program's cloud session reaches this test's server instead.
        Environment.SetEnvironmentVariable("TELDANOR_CLOUD_URL", _url);
        // A second user owns the team and uploads deploy.py; the syncing user only becomes a
        // member, so the team arrives purely by sharing.
        var owner = await _cloud.RegisterAsync(_url, NewEmail(), Password);
        var team = await _cloud.CreateTeamAsync(_url, owner.Token, "Shared");
        await _cloud.UploadTeamAsync(_url, owner.Token, team.Id, Document("Shared", "deploy.py"));
        var user = await _cloud.RegisterAsync(_url, NewEmail(), Password);
        await _cloud.AddTeamMemberAsync(_url, owner.Token, team.Id, user.Email);
        await services.Get<IScriptService>().CreateAsync(
            new NewScriptRequest { Name = "backup.sh", ScriptType = ScriptType.Bash, Content = "echo backup" });

        // Signs the program in with an existing token, so no password login runs inside the
        // program.
        await services.Get<CloudSession>().SignInAsync(user.Email, user.Token);
        var result = await services.Get<CloudCatalogSync>().SyncNowAsync();

        Assert.True(result.Ran);
        var uploaded = await _cloud.DownloadSyncAsync(_url, user.Token);
        Assert.Equal("backup.sh", Assert.Single(uploaded.Personal.Scripts).Name);
        var scripts = await services.Get<IScriptService>().GetAllAsync();
        // After one sync, the local scripts hold both the user's own script and the shared team's
        // script; names are ordered because the listing order is not asserted.
        Assert.Equal(["backup.sh", "deploy.py"], scripts.Select(script => script.Name).Order());
        // The shared team also appears in the local catalog under the cloud team's id and is
        // marked as a cloud team.
        Assert.Contains(await services.Get<ICatalogService>().ListTreeAsync(), local => local.Id == team.Id && local.IsCloud);
    });

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each call yields a new address.
    /// </summary>
    private static string NewEmail() => $"user-{Guid.NewGuid():N}@example.com";

    /// <summary>
    /// Builds a minimal app state: one team holding a default library "General" with a default
    /// notebook "General", and one script linked to that notebook by id; every id is a new GUID on
    /// each call.
    /// </summary>
    private static AppStateDocument Document(string teamName, string scriptName)
    {
        var notebook = new AppStateNotebook { Id = Guid.NewGuid(), Name = "General", IsDefault = true };
        return new()
        {
            Teams =
            [
                new AppStateTeam
                {
                    Id = Guid.NewGuid(), Name = teamName,
                    Libraries = [new AppStateLibrary { Id = Guid.NewGuid(), Name = "General", IsDefault = true, Notebooks = [notebook] }]
                }
            ],
            Scripts = [new AppStateScript { Id = Guid.NewGuid(), NotebookId = notebook.Id, Name = scriptName }]
        };
    }
}
