/*
 * Tests the Docker image service and Docker script runs against a docker executable in
 * stubs/docker, found by walking up from the test's base directory. Start builds fresh
 * TestServices, points TELDANOR_DOCKER_STATE into its folder, and rewrites PATH either to put that
 * folder first or to drop every folder holding a docker file. Dispose restores the PATH captured
 * when the test instance was made and clears the state variable. The expected image list comes
 * from DockerRuntimes.Catalog rather than fixed names.
 */
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Runtimes;
using TeldaNor.Core.Scripts;
using TeldaNor.Services.Execution;

namespace TeldaNor.Tests;

/// <summary>
/// The Docker page's services and Docker runs against the stand-in stubs/docker/docker, which each
/// test puts first on PATH (or leaves off it) with a state folder of its own. They run in the one
/// collection of the tests that set process-wide variables, so no other test sees the changed PATH.
/// </summary>
[Collection(HeadlessCollection.Name)]
public class DockerTests : IDisposable
{
    private const string PythonImage = "teldanor/python:latest";

    /// <summary>
    /// Static, so the search runs once; if nothing is found, the InvalidOperationException surfaces
    /// wrapped in a TypeInitializationException on the class's first use.
    /// </summary>
    private static readonly string StandInFolder = FindStandInFolder();

    /// <summary>
    /// xUnit makes a new instance for each test, so this holds PATH as it was before that test's
    /// Start changed it.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    /// <summary>
    /// PATH and the state folder go back as they were, so later tests see this machine's own.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("TELDANOR_DOCKER_STATE", null);
    }

    [Fact]
    public async Task ListShowsTheCatalogWithTheDaemonRunningAndNoImage()
    {
        using var services = Start(standInOnPath: true);
        var inventory = await services.Get<IDockerImageService>().ListAsync();

        Assert.True(inventory.IsDockerAvailable);
        Assert.Contains("available", inventory.DockerStatus);
        // The list shows every catalog image in the catalog's order.
        Assert.Equal(DockerRuntimes.Catalog.Select(spec => spec.Image), inventory.Images.Select(image => image.Image));
        // With a fresh state folder, every image can be built and none is present yet.
        Assert.All(inventory.Images, image => Assert.True(image.CanBuild && !image.IsPresent));
    }

    [Fact]
    public async Task BuildingThePythonImageMakesItPresentWithIdAndSize()
    {
        using var services = Start(standInOnPath: true);
        var images = services.Get<IDockerImageService>();

        var built = await images.BuildAsync(PythonImage);

        // The build log becomes the failure message if the build fails.
        Assert.True(built.Succeeded, built.Log);
        var python = (await images.ListAsync()).Images.Single(image => image.Image == PythonImage);
        Assert.True(python.IsPresent);
        Assert.False(string.IsNullOrWhiteSpace(python.ImageId));
        Assert.False(string.IsNullOrWhiteSpace(python.Size));
    }

    [Fact]
    public async Task DecorationAndBaseImageOverrideAreSavedAndReadBack()
    {
        using var services = Start(standInOnPath: true);
        var images = services.Get<IDockerImageService>();

        // The arguments are decorator ids, pip packages and OS packages, in that order.
        Assert.True((await images.SetDecorationsAsync(PythonImage, ["boto3"], "requests", "curl")).Succeeded);
        // The surrounding spaces are trimmed before storing, as the read-back shows, and any
        // override marks the image as custom.
        Assert.True((await images.SetBaseImageAsync(PythonImage, " python:3.11-slim ")).Succeeded);

        var python = (await services.Get<IDockerImageService>().ListAsync()).Images.Single(image => image.Image == PythonImage);
        Assert.Equal(("python:3.11-slim", true), (python.BaseImage, python.IsCustom));
        // The stored decorator ids include "python" besides the requested "boto3".
        Assert.Equal(["boto3", "python"], python.Decorations.DecoratorIds);
        Assert.Equal(["requests"], python.Decorations.PipPackages);
        Assert.Equal(["curl"], python.Decorations.OsPackages);
    }

    [Fact]
    public async Task PythonScriptRunsInTheImageAndItsOutputIsRecorded()
    {
        using var services = Start(standInOnPath: true);
        // The image must be built first, or the run has no image to use.
        Assert.True((await services.Get<IDockerImageService>().BuildAsync(PythonImage)).Succeeded);
        var scripts = services.Get<IScriptService>();
        var created = await scripts.CreateAsync(new NewScriptRequest
        {
            Name = "hello.py",
            ScriptType = ScriptType.Python,
            Content = "import os, sys\nprint('hello from', os.environ['GREETING'], sys.argv[0].endswith('script.py'))",
        });
        var script = (await scripts.GetByIdAsync(created.Id))!;

        // Runs the current version on the Docker target, with GREETING supplied as an extra
        // variable.
        var result = await scripts.RunAsync(script, script.CurrentVersion!.VersionNumber, ExecutionTarget.Docker, new RunEnvironmentRequest
        {
            ExecutionTarget = ExecutionTarget.Docker,
            DockerImage = PythonImage,
            ExtraVariables = [new RunEnvironmentVariable("GREETING", "docker")],
        });

        Assert.Equal(0, result.ExitCode);
        var run = Assert.Single(await scripts.ListRunsAsync(script.Id));
        Assert.Equal((ExecutionTarget.Docker, PythonImage, RunStatus.Succeeded), (run.ExecutionTarget, run.DockerImage, run.Status));
        // The run history holds one run, with its target, image, status and captured output.
        Assert.Equal("hello from docker True", run.Result!.Output!.Trim());

        // The value reaches the container through the docker client's environment, not its
        // command line, where any local user could read a secret.
        var startInfo = ProcessInfoBuilder.BuildStartInfo(Path.Combine(services.Folder, "script.py"),
            new Runtime { Type = RuntimeType.Docker, DockerImage = PythonImage, Command = "python3" },
            new ScriptExecutionOptions { Environment = [new RunEnvironmentVariable("GREETING", "docker")] });
        // BuildStartInfo is called directly and no process starts, so only its argument list and
        // environment are inspected.
        Assert.DoesNotContain(startInfo.ArgumentList, argument => argument.Contains("GREETING="));
        Assert.Equal("docker", startInfo.Environment["GREETING"]);
    }

    [Fact]
    public async Task RemoveDeletesTheBuiltImage()
    {
        using var services = Start(standInOnPath: true);
        var images = services.Get<IDockerImageService>();
        Assert.True((await images.BuildAsync(PythonImage)).Succeeded);

        var removed = await images.RemoveAsync(PythonImage);

        Assert.True(removed.Succeeded, removed.Log);
        Assert.False((await images.ListAsync()).Images.Single(image => image.Image == PythonImage).IsPresent);
    }

    [Fact]
    public async Task WithoutTheStandInTheListSaysDockerIsNotInstalled()
    {
        using var services = Start(standInOnPath: false);
        var inventory = await services.Get<IDockerImageService>().ListAsync();

        Assert.Equal(DockerAvailability.NotInstalled, inventory.Availability);
        // Availability and status text when no docker executable is found on PATH.
        Assert.Equal("Docker is not installed", inventory.DockerStatus);
    }

    private static TestServices Start(bool standInOnPath)
    {
        var services = new TestServices();
        // The state folder sits inside the test's own services folder, so state from earlier tests
        // is not visible.
        Environment.SetEnvironmentVariable("TELDANOR_DOCKER_STATE", Path.Combine(services.Folder, "docker-state"));
        // Off PATH means no docker at all, so a real CLI elsewhere on PATH is dropped too.
        var path = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Where(folder => standInOnPath
                ? Path.TrimEndingDirectorySeparator(folder) != StandInFolder
                : !File.Exists(Path.Combine(folder, "docker")));
        // On PATH: any existing entry equal to the folder (trailing separator trimmed) is dropped
        // and the folder is put first, so "/usr/bin:/x/stubs/docker/" becomes
        // "/x/stubs/docker:/usr/bin". Off PATH: every folder containing a file named docker is
        // dropped.
        Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator, standInOnPath ? path.Prepend(StandInFolder) : path));
        return services;
    }

    private static string FindStandInFolder()
    {
        // Climbs toward the root; Parent becomes null there, which ends the loop and falls through
        // to the throw.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            var standIn = Path.Combine(folder.FullName, "stubs", "docker");
            if (File.Exists(Path.Combine(standIn, "docker")))
            {
                return standIn;
            }
        }

        throw new InvalidOperationException("stubs/docker was not found above the test's base directory.");
    }
}
