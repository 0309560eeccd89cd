/*
 * Copies app state between two separate TestServices databases through the export and import
 * streams of IAppStateService. The full export carries teams, scripts with all their versions,
 * parameter sets, settings and Docker base images. Credentials, runs and the cloud.sessionToken
 * setting stay behind. Personal and team exports replace the target's personal scripts and bring a
 * cloud team in as a local copy with a new id. A document with a different format value is refused
 * and leaves existing scripts in place.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Credentials;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Preferences;
using TeldaNor.Core.Runtimes;
using TeldaNor.Core.Scripts;
using TeldaNor.Core.Transfer;
using TeldaNor.Data;

namespace TeldaNor.Tests;

public class TransferTests
{
    [Fact]
    public async Task FullExportComesBackWithoutCredentialRunOrSessionToken()
    {
        using var source = new TestServices();
        // The new team comes with a library and a notebook, which report.py is placed in.
        var work = await source.Get<ICatalogService>().CreateTeamAsync("Work");
        var script = await AddScriptAsync(source, "deploy.sh", null);
        await AddScriptAsync(source, "report.py", work.Libraries[0].Notebooks[0].Id);
        await source.Get<IScriptService>().SaveParameterSetAsync(script.Id, "Staging", [new ScriptParameterValue("env", "stage")]);
        await source.Get<IAppSettingsStore>().SetAsync("ui.theme", "dark");
        await source.Get<IAppSettingsStore>().SetAsync("cloud.sessionToken", "secret-token");
        await source.Get<IDockerBaseImageStore>().SetAsync("teldanor/python", "python:3.12-slim");
        await source.Get<ICloudCredentialService>().SaveAsync(new SaveCloudCredentialRequest
        {
            Name = "prod",
            Provider = CloudProvider.Aws,
            Values = new Dictionary<string, string> { ["accessKeyId"] = "AKIA1", ["secretAccessKey"] = "s3cret" },
        });
        await using (var db = await source.Get<IDbContextFactory<TeldaNorDbContext>>().CreateDbContextAsync())
        {
            // Adds a run straight to the database, so that the import can be shown to drop it.
            db.ScriptRuns.Add(new ScriptRun { Id = Guid.NewGuid(), ScriptId = script.Id, Status = RunStatus.Succeeded, StartedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        using var stream = new MemoryStream();
        await source.Get<IAppStateService>().ExportToStreamAsync(stream);
        // The session token never appears in the exported bytes.
        Assert.DoesNotContain("secret-token", Encoding.UTF8.GetString(stream.ToArray()));
        // Rewinds the stream so that the import reads from its start.
        stream.Position = 0;
        using var target = new TestServices();
        var result = await target.Get<IAppStateService>().ImportFromStreamAsync(stream);

        Assert.Equal((2, 2), (result.TeamCount, result.ScriptCount));
        Assert.Contains(await target.Get<ICatalogService>().ListTreeAsync(), team => team.Id == work.Id && team.Name == "Work");
        // The script keeps its id across the import.
        var imported = await target.Get<IScriptService>().GetByIdAsync(script.Id);
        // Both saved versions arrive, with the second one current.
        Assert.Equal(2, imported!.Versions.Count);
        Assert.Equal("echo two", imported.CurrentVersion!.Content);
        Assert.Equal("stage", Assert.Single(await target.Get<IScriptService>().ListParameterSetsAsync(script.Id)).Values[0].Value);
        Assert.Equal("dark", await target.Get<IAppSettingsStore>().GetAsync("ui.theme"));
        // ui.theme is restored, but the session token is not.
        Assert.Null(await target.Get<IAppSettingsStore>().GetAsync("cloud.sessionToken"));
        Assert.Equal("python:3.12-slim", (await target.Get<IDockerBaseImageStore>().ListAsync())["teldanor/python"]);
        // No credentials and no runs are imported.
        Assert.Empty(await target.Get<ICloudCredentialService>().ListAsync());
        Assert.Empty(await target.Get<IScriptService>().ListRunsAsync(script.Id));
    }

    [Fact]
    public async Task PersonalAndTeamExportsImportIntoAnotherDatabase()
    {
        using var source = new TestServices();
        // Created as a cloud team with an id given by the caller.
        var cloudTeam = await source.Get<ICatalogService>().CreateTeamAsync("Ops", Guid.NewGuid(), isCloud: true);
        await AddScriptAsync(source, "backup.sh", null);
        await AddScriptAsync(source, "restart.sh", cloudTeam.Libraries[0].Notebooks[0].Id);
        using var personal = new MemoryStream();
        using var team = new MemoryStream();
        await source.Get<IAppStateService>().ExportPersonalToStreamAsync(personal);
        await source.Get<IAppStateService>().ExportTeamToStreamAsync(cloudTeam.Id, team);

        using var target = new TestServices();
        // This script exists only in the target and is gone after the personal import.
        var local = await AddScriptAsync(target, "local.sh", null);
        personal.Position = 0;
        team.Position = 0;
        await target.Get<IAppStateService>().ImportPersonalFromStreamAsync(personal);
        await target.Get<IAppStateService>().ImportTeamFromStreamAsync(team);

        var tree = await target.Get<ICatalogService>().ListTreeAsync();
        var copy = Assert.Single(tree, item => item.Name == "Ops");
        // The imported team becomes a local copy with a new id.
        Assert.False(copy.IsCloud);
        Assert.NotEqual(cloudTeam.Id, copy.Id);
        var scripts = (await target.Get<IScriptService>().ListScriptsAsync()).ToList();
        // A script with no notebook belongs to the team at DefaultCatalog.TeamId.
        Assert.Equal(["backup.sh"], scripts.Where(item => item.TeamId == DefaultCatalog.TeamId).Select(item => item.Name));
        Assert.Equal(["restart.sh"], scripts.Where(item => item.TeamId == copy.Id).Select(item => item.Name));
        Assert.Null(await target.Get<IScriptService>().GetByIdAsync(local.Id));
    }

    [Fact]
    public async Task DocumentOfAnotherFormatIsRefused()
    {
        using var services = new TestServices();
        var script = await AddScriptAsync(services, "keep.sh", null);
        // Valid JSON whose format field names a different application.
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes("""{ "format": "other-app", "version": 1, "teams": [] }"""));

        await Assert.ThrowsAsync<InvalidOperationException>(() => services.Get<IAppStateService>().ImportFromStreamAsync(stream));
        // The refused import left the existing script in place.
        Assert.NotNull(await services.Get<IScriptService>().GetByIdAsync(script.Id));
    }

    /// <summary>
    /// Creates a script and saves it once more, so it has two versions.
    /// </summary>
    private static async Task<Script> AddScriptAsync(TestServices services, string name, Guid? notebookId)
    {
        var scripts = services.Get<IScriptService>();
        var script = await scripts.CreateAsync(new NewScriptRequest
        {
            Name = name,
            ScriptType = ScriptType.Bash,
            Content = "echo one",
            NotebookId = notebookId,
        });
        // The second save makes "echo two" the current version of two.
        await scripts.UpdateAsync(new UpdateScriptRequest { Id = script.Id, Name = name, ScriptType = ScriptType.Bash, Content = "echo two" });
        return script;
    }
}
