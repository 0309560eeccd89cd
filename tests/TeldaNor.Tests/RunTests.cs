/*
 * Exercises script runs against a fresh database from TestServices. The tests cover parameter
 * filling, injection of credentials and extra variables, Python and JavaScript runtimes, run
 * history, saved parameter sets, cancellation, and storage of cloud credentials. Each test builds
 * its own TestServices, so no data is shared between tests. Runs start real local interpreters.
 * SyncProgress reports on the calling thread, so output captured through it is complete when
 * RunAsync returns.
 */
using Microsoft.EntityFrameworkCore;
using TeldaNor.Core.Credentials;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Runtimes;
using TeldaNor.Core.Scripts;
using TeldaNor.Data;

namespace TeldaNor.Tests;

public class RunTests
{
    /// <summary>
    /// Reads the script back by id after creating it, so callers get the Script as GetByIdAsync
    /// returns it.
    /// </summary>
    private static async Task<Script> CreateAsync(IScriptService scripts, ScriptType type, string content)
    {
        var created = await scripts.CreateAsync(new NewScriptRequest { Name = "run", ScriptType = type, Content = content });
        return (await scripts.GetByIdAsync(created.Id))!;
    }

    [Fact]
    public async Task BashRunGetsParameterCredentialSecretFileAndExtraVariable()
    {
        using var services = new TestServices();
        var credentials = services.Get<ICloudCredentialService>();
        var aws = await credentials.SaveAsync(new SaveCloudCredentialRequest
        {
            Name = "aws",
            Provider = CloudProvider.Aws,
            Values = new Dictionary<string, string> { ["accessKeyId"] = "AKIA1", ["secretAccessKey"] = "s3cret" },
        });
        var gcp = await credentials.SaveAsync(new SaveCloudCredentialRequest
        {
            Name = "gcp",
            Provider = CloudProvider.Gcp,
            Values = new Dictionary<string, string> { ["serviceAccountJson"] = "{\"k\":1}" },
        });
        var scripts = services.Get<IScriptService>();
        // The first line combines the parameter, both AWS variables and EXTRA. The second line
        // prints the credentials file path and then the file's content, writes "oops" to stderr,
        // and exits with 3.
        var script = await CreateAsync(scripts, ScriptType.Bash,
            "echo \"hi {{TeldaNor:who=x}} $AWS_ACCESS_KEY_ID $AWS_SECRET_ACCESS_KEY $EXTRA\"\n" +
            "echo \"$GOOGLE_APPLICATION_CREDENTIALS\"; cat \"$GOOGLE_APPLICATION_CREDENTIALS\"; echo oops >&2; exit 3");

        var streamed = new System.Text.StringBuilder();
        // The run's temp folder path holds a space, as it does under a user name with a space.
        var temp = Environment.GetEnvironmentVariable("TMPDIR");
        // TMPDIR is process-wide, so its old value is saved first and put back in the finally
        // block.
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "teldanor temp")).FullName);
        ScriptRunResult result;
        try
        {
            // "you" overrides the marker's default of "x". The padded name " EXTRA " must still
            // reach the script as $EXTRA, as the first output line shows.
            result = await scripts.RunAsync(script, 1, environment: new RunEnvironmentRequest
            {
                CredentialIds = [aws.Id, gcp.Id],
                ExtraVariables = [new RunEnvironmentVariable(" EXTRA ", "more")],
                Parameters = [new ScriptParameterValue("who", "you")],
            }, outputProgress: new SyncProgress(chunk => streamed.Append(chunk)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", temp);
        }

        // lines[0] comes from the first echo, lines[1] is the credentials file path, and lines[2]
        // is that file's content.
        var lines = result.Output!.Split('\n');
        Assert.Equal("hi you AKIA1 s3cret more", lines[0]);
        Assert.Equal("{\"k\":1}", lines[2]);
        // The credentials file written for the run no longer exists once the run returns.
        Assert.False(File.Exists(lines[1]));
        // Stderr is captured apart from stdout, and the script's own exit code is kept.
        Assert.Equal((3, "oops\n"), (result.ExitCode, result.Error));
        Assert.Contains("hi you", streamed.ToString());

        var run = Assert.Single(await scripts.ListRunsAsync(script.Id));
        // A nonzero exit is recorded as Failed. ParametersJson holds the value that was actually
        // used for "who".
        Assert.Equal((RunStatus.Failed, 3, "{\"who\":\"you\"}"), (run.Status, run.ExitCode, run.ParametersJson));
        // The stored content has the marker replaced, while shell variables such as
        // $AWS_ACCESS_KEY_ID are left as written.
        Assert.StartsWith("echo \"hi you $AWS", run.FinalScriptContent);

        // A variable name that starts with a digit is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => scripts.RunAsync(script, 1, environment: new RunEnvironmentRequest
        {
            ExtraVariables = [new RunEnvironmentVariable("1BAD", "x")],
        }));
    }

    [Fact]
    public async Task PythonAndJavaScriptRunAndHistoryIsReadDeletedAndCleared()
    {
        using var services = new TestServices();
        var scripts = services.Get<IScriptService>();
        // With the default n=2, the script prints "py 6".
        var python = await CreateAsync(scripts, ScriptType.Python, "print('py', {{TeldaNor:n=2}} * 3)");
        var node = await CreateAsync(scripts, ScriptType.JavaScript, "console.log('js')");
        // A TextSnippet has no runtime, so running it fails further down.
        var text = await CreateAsync(scripts, ScriptType.TextSnippet, "just text");

        // A version that pins a runtime (as an import can) runs with it instead of the default.
        var pinned = await services.Get<IRuntimeService>().CreateAsync(
            new Runtime { Name = "node pinned", Type = RuntimeType.LocalProcess, Command = "node" });
        // Sets RuntimeId on every stored version of the JavaScript script directly in the
        // database.
        await using (var context = await services.Get<IDbContextFactory<TeldaNorDbContext>>().CreateDbContextAsync())
        {
            await context.ScriptVersions.Where(version => version.ScriptId == node.Id)
                .ExecuteUpdateAsync(update => update.SetProperty(version => version.RuntimeId, pinned.Id));
        }

        // The padded schedule name is trimmed, and OriginDisplay later shows "Scheduled ·
        // nightly".
        await scripts.RunAsync(python, 1, origin: ScriptRunOrigin.Scheduled, scheduleName: " nightly ");
        await scripts.RunAsync(python, 1);
        // The JavaScript script is fetched again so that its versions carry the pinned runtime set
        // above.
        Assert.Equal("js\n", (await scripts.RunAsync((await scripts.GetByIdAsync(node.Id))!, 1)).Output);
        var noRuntime = await Assert.ThrowsAsync<InvalidOperationException>(() => scripts.RunAsync(text, 1));
        Assert.Equal("No runtime is available for TextSnippet.", noRuntime.Message);

        // Runs come back newest first: runs[1] is the scheduled run, which started before runs[0].
        var runs = await scripts.ListRunsAsync(python.Id);
        Assert.Equal(2, runs.Count);
        Assert.All(runs, run => Assert.Equal((RunStatus.Succeeded, 0, "py 6"), (run.Status, run.ExitCode, run.Result!.Output!.Trim())));
        Assert.Equal("Scheduled · nightly", runs[1].OriginDisplay);
        // The default is recorded even though no value was passed for n.
        Assert.Equal("n=2", runs[0].ParametersDisplay);
        Assert.True(runs[0].FinishedAt >= runs[0].StartedAt);

        // Deleting the newest run leaves only the scheduled one. ClearRunsAsync then removes the
        // rest for this script alone, and the JavaScript script's run stays with its runtime name.
        await scripts.DeleteRunAsync(python.Id, runs[0].Id);
        Assert.Equal(runs[1].Id, Assert.Single(await scripts.ListRunsAsync(python.Id)).Id);
        await scripts.ClearRunsAsync(python.Id);
        Assert.Empty(await scripts.ListRunsAsync(python.Id));
        Assert.Equal("node pinned", Assert.Single(await scripts.ListRunsAsync(node.Id)).RuntimeName);
    }

    [Fact]
    public async Task ParameterSetIsSavedOverwrittenUsedInARunAndDeleted()
    {
        using var services = new TestServices();
        var scripts = services.Get<IScriptService>();
        // The trailing "!" marks token as sensitive.
        var script = await CreateAsync(scripts, ScriptType.Bash, "echo {{TeldaNor:region}} {{TeldaNor:token!}}");

        await scripts.SaveParameterSetAsync(script.Id, "Prod", [new ScriptParameterValue("region", "us")]);
        // " prod " is trimmed and matches the existing "Prod" set, so it overwrites that set
        // rather than adding a second one. The stored name becomes "prod".
        var saved = await scripts.SaveParameterSetAsync(script.Id, " prod ",
            [new ScriptParameterValue("region", "eu"), new ScriptParameterValue("token", "t0k", true)]);
        var set = Assert.Single(await scripts.ListParameterSetsAsync(script.Id));
        Assert.Equal((saved.Id, "prod"), (set.Id, set.Name));

        var result = await scripts.RunAsync(script, 1, environment: new RunEnvironmentRequest
        {
            Parameters = set.Values,
            ParameterSetName = set.Name,
        });
        // Region "eu" from the overwritten set replaces "us", and both markers are filled.
        Assert.Equal("eu t0k\n", result.Output);
        var run = Assert.Single(await scripts.ListRunsAsync(script.Id));
        // The sensitive token is masked in the display text, while region is shown in plain text.
        Assert.Equal("Set \"prod\" · region=eu, token=••••••", run.ParametersDisplay);

        await scripts.DeleteParameterSetAsync(script.Id, set.Id);
        Assert.Empty(await scripts.ListParameterSetsAsync(script.Id));
    }

    [Fact]
    public async Task CancellingALongSleepEndsTheProcessAndRecordsCancelled()
    {
        using var services = new TestServices();
        var scripts = services.Get<IScriptService>();
        // The script writes output at once and then sleeps far longer than the test waits.
        var script = await CreateAsync(scripts, ScriptType.Bash, "echo started; sleep 60");

        // Cancels from another thread once the script has written its output, as the Cancel button
        // does while a run streams.
        using var cancel = new CancellationTokenSource();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // Report on the thread that reads the output.
        var wrote = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var started = DateTime.UtcNow;
        var running = scripts.RunAsync(script, 1, cancel: cancel.Token,
            outputProgress: new SyncProgress(_ => wrote.TrySetResult()));
        // Cancels only after output has arrived, so the process has surely started.
        await wrote.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await cancel.CancelAsync();
        var result = await running;

        // The run ends long before the 60-second sleep would, so cancellation stopped the process.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(20));
        // A cancelled run reports exit code -1 with this error text.
        Assert.Equal((-1, "Execution cancelled"), (result.ExitCode, result.Error));
        var run = Assert.Single(await scripts.ListRunsAsync(script.Id));
        Assert.Equal(RunStatus.Cancelled, run.Status);
    }

    [Fact]
    public async Task CredentialIsSavedEditedWithoutSecretsAndDeleted()
    {
        using var services = new TestServices();
        var credentials = services.Get<ICloudCredentialService>();
        // The padded name " Azure " is trimmed on save.
        var created = await credentials.SaveAsync(new SaveCloudCredentialRequest
        {
            Name = " Azure ",
            Provider = CloudProvider.Azure,
            Values = new Dictionary<string, string> { ["tenantId"] = "t", ["clientId"] = "c", ["clientSecret"] = "s" },
        });
        var edit = await credentials.GetForEditAsync(created.Id);
        Assert.Equal("Azure", edit.Name);
        // clientSecret is listed among the saved secret keys and withheld from the editable
        // values.
        Assert.Equal(["clientSecret"], edit.SavedSecretKeys);
        Assert.False(edit.Values.ContainsKey("clientSecret"));

        // An empty clientSecret on update keeps the stored secret "s", while tenantId changes to
        // "t2".
        await credentials.SaveAsync(new SaveCloudCredentialRequest
        {
            Id = created.Id,
            Name = "Azure",
            Provider = CloudProvider.Azure,
            Values = new Dictionary<string, string> { ["tenantId"] = "t2", ["clientId"] = "c", ["clientSecret"] = "" },
        });
        var values = await credentials.GetValuesAsync(created.Id);
        Assert.Equal(("t2", "s"), (values["tenantId"], values["clientSecret"]));
        Assert.Equal(CloudProvider.Azure, await credentials.GetProviderAsync(created.Id));

        // Saving a second credential with the same name and provider is refused.
        var duplicate = await Assert.ThrowsAsync<InvalidOperationException>(() => credentials.SaveAsync(
            new SaveCloudCredentialRequest { Name = "Azure", Provider = CloudProvider.Azure, Values = values }));
        Assert.Contains("already exists", duplicate.Message);
        // Empty values fail on the first required Azure field, tenantId.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => credentials.SaveAsync(
            new SaveCloudCredentialRequest { Name = "other", Provider = CloudProvider.Azure, Values = new Dictionary<string, string>() }));
        Assert.Equal("Tenant ID is required.", missing.Message);

        await credentials.DeleteAsync(created.Id);
        Assert.Empty(await credentials.ListAsync());
    }

    /// <summary>
    /// Reports on the calling thread; Progress&lt;T&gt; would post to the thread pool and the chunks
    /// could arrive after the run returns.
    /// </summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
