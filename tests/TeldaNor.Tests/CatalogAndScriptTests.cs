using Microsoft.EntityFrameworkCore;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;
using TeldaNor.Data;

namespace TeldaNor.Tests;

public class CatalogAndScriptTests
{
    [Fact]
    public async Task MigrationCreatesTheSchemaAndTheDefaultCatalog()
    {
        using var services = new TestServices();
        await using var context = await services.Get<IDbContextFactory<TeldaNorDbContext>>().CreateDbContextAsync();
        // No pending migrations and no model changes mean the migrations match the current model.
        Assert.Empty(await context.Database.GetPendingMigrationsAsync());
        Assert.False(context.Database.HasPendingModelChanges());
        // Querying ScheduleSteps proves the table exists. Nothing seeds it, so it is empty.
        Assert.Empty(await context.ScheduleSteps.ToListAsync());

        var tree = await services.Get<ICatalogService>().ListTreeAsync();
        var team = Assert.Single(tree);
        // The migration seeds exactly one default team, with one library holding one notebook.
        Assert.Equal((DefaultCatalog.TeamId, DefaultCatalog.TeamName, true), (team.Id, team.Name, team.IsDefault));
        var notebook = Assert.Single(Assert.Single(team.Libraries).Notebooks);
        Assert.Equal(DefaultCatalog.NotebookId, notebook.Id);
    }

    [Fact]
    public async Task ScriptIsCreatedVersionedDeletedAndRestored()
    {
        using var services = new TestServices();
        var scripts = services.Get<IScriptService>();
        var created = await scripts.CreateAsync(new NewScriptRequest
        {
            Name = "hello.sh",
            ScriptType = ScriptType.Bash,
            Content = "echo one",
            Tags = ["ops"],
        });

        // Changed content adds a version instead of overwriting, so two versions follow.
        await scripts.UpdateAsync(new UpdateScriptRequest
        {
            Id = created.Id,
            Name = "hello.sh",
            ScriptType = ScriptType.Bash,
            Content = "echo two",
            Tags = ["ops"],
        });

        var read = await scripts.GetByIdAsync(created.Id);
        Assert.NotNull(read);
        // A script created without a notebook lands in the default notebook.
        Assert.Equal(DefaultCatalog.NotebookId, read.NotebookId);
        Assert.Equal(2, read.Versions.Count);
        Assert.Equal("echo two", read.CurrentVersion!.Content);

        // Delete is reversible: the script moves to the deleted list, and RestoreAsync brings it
        // back.
        await scripts.DeleteAsync(created.Id);
        Assert.DoesNotContain(await scripts.ListScriptsAsync(), item => item.Id == created.Id);
        Assert.Contains(await scripts.ListDeletedScriptsAsync(), item => item.Id == created.Id);

        await scripts.RestoreAsync(created.Id);
        Assert.Contains(await scripts.ListScriptsAsync(), item => item.Id == created.Id);
    }
}
