/*
 * Tests AppUpdateService and the static update helpers against a CloudStubServer that the whole
 * class shares through IClassFixture. A check on Linux finds no installer and counts as up to
 * date. The check time goes to the shared settings store, so a new service knows it only after
 * LoadLastCheckAsync. The served manifest is read over HTTP to test version comparison and
 * per-platform installer paths. A download is checked for file name, size and progress values.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using TeldaNor.Core.Preferences;
using TeldaNor.Core.Updates;
using TeldaNor.Services.Updates;

namespace TeldaNor.Tests;

public sealed class UpdateTests : IClassFixture<CloudStubServer>
{
    private readonly CloudStubServer _server;

    public UpdateTests(CloudStubServer server) => _server = server;

    [Fact]
    public async Task CheckOnLinuxFindsNoInstallerAndKeepsTheCheckTime()
    {
        using var services = new TestServices();
        using var updates = NewService(services);

        var result = await updates.CheckAsync("1.0.0");

        Assert.True(result.IsUpToDate);
        // Right after a check, a one-day interval has not yet elapsed.
        Assert.False(updates.ShouldCheck(TimeSpan.FromDays(1)));
        using var restarted = NewService(services);
        // A new service has no check time in memory until it loads one.
        Assert.True(restarted.ShouldCheck(TimeSpan.FromDays(1)));
        await restarted.LoadLastCheckAsync();
        // The loaded time equals the one the first service stored.
        Assert.Equal(updates.LastCheckUtc, restarted.LastCheckUtc);
        Assert.False(restarted.ShouldCheck(TimeSpan.FromDays(1)));
    }

    [Fact]
    public async Task ServedManifestPicksTheNewerVersionAndEachPlatformsInstaller()
    {
        using var http = new HttpClient();
        var manifest = (await http.GetFromJsonAsync<AppUpdateManifest>(_server.UpdatesUrl + "/latest.json"))!;

        // The prerelease 1.9.9-beta counts as older than the manifest version.
        Assert.True(AppUpdateVersion.IsNewer(manifest.Version, "1.9.9-beta"));
        // Build metadata alone does not make a version newer.
        Assert.False(AppUpdateVersion.IsNewer(manifest.Version, manifest.Version + "+build"));
        Assert.Equal("/downloads/TeldaNor-2.0.0-arm64.pkg",
            AppUpdatePlatform.ResolveInstallerPath(manifest, AppUpdatePlatform.ResolvePlatformKey(OSPlatform.OSX, Architecture.Arm64)));
        // Windows on Arm64 resolves to the x64 installer.
        Assert.Equal("/downloads/TeldaNor-2.0.0-x64.msi",
            AppUpdatePlatform.ResolveInstallerPath(manifest, AppUpdatePlatform.ResolvePlatformKey(OSPlatform.Windows, Architecture.Arm64)));
        // The manifest yields no installer for Linux, so the result is null.
        Assert.Null(AppUpdatePlatform.ResolveInstallerPath(manifest, AppUpdatePlatform.ResolvePlatformKey(OSPlatform.Linux, Architecture.X64)));
    }

    [Fact]
    public async Task DownloadWritesTheInstallerAndReportsProgress()
    {
        using var services = new TestServices();
        using var updates = NewService(services);
        var reports = new List<double>();
        var update = new AvailableUpdate
        {
            Version = "2.0.0",
            InstallerUrl = AppUpdatePlatform.ToAbsoluteUrl(_server.UpdatesUrl, "/downloads/TeldaNor-2.0.0-x64.msi"),
            FileName = "TeldaNor-2.0.0-x64.msi"
        };

        // SyncProgress appends each progress fraction to reports.
        var path = await updates.DownloadAsync(update, new SyncProgress(reports.Add));

        Assert.Equal("TeldaNor-2.0.0-x64.msi", Path.GetFileName(path));
        // The served installer is 64 KiB long.
        Assert.Equal(64 * 1024, new FileInfo(path).Length);
        // The last report is exactly 1.0, and every report lies between 0 and 1.
        Assert.Equal(1.0, reports[^1]);
        Assert.All(reports, value => Assert.InRange(value, 0.0, 1.0));
        // Deletes the folder the installer was written to.
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
    }

    /// <summary>
    /// Built as Program.cs builds it, against the stand-in's update site.
    /// </summary>
    private AppUpdateService NewService(TestServices services) => new(
        new HttpClient { Timeout = TimeSpan.FromMinutes(30) },
        services.Get<IAppSettingsStore>(),
        services.Get<ILogger<AppUpdateService>>(),
        _server.UpdatesUrl,
        true);

    /// <summary>
    /// Reports on the calling thread, unlike Progress, so the list is complete when the download returns.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
