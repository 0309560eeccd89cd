using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using TeldaNor.Core.Preferences;
using TeldaNor.Core.Updates;

namespace TeldaNor.Services.Updates;

/// <summary>
/// Checks the update site's manifest, downloads the installer for this platform and starts it.
/// One instance is shared, so a check made in the background shows on the About page through
/// Changed.
/// </summary>
public sealed class AppUpdateService : IAppUpdateService, IDisposable
{
    /// <summary>
    /// The manifest's path on the update site; installer paths in it are relative to the same site.
    /// </summary>
    private const string ManifestPath = "/latest.json";

    private const string LastCheckKey = "updates.lastCheckUtc";

    private readonly HttpClient _http;
    private readonly IAppSettingsStore _settings;
    private readonly ILogger<AppUpdateService> _logger;
    private readonly string _websiteBaseUrl;
    private readonly bool _ownsHttpClient;

    /// <param name="ownsHttpClient">
    /// True when the client was made for this service alone (as Program does), so the service
    /// disposes it with itself; false leaves a shared client open.
    /// </param>
    public AppUpdateService(
        HttpClient http,
        IAppSettingsStore settings,
        ILogger<AppUpdateService> logger,
        string websiteBaseUrl,
        bool ownsHttpClient)
    {
        _http = http;
        _settings = settings;
        _logger = logger;
        _websiteBaseUrl = websiteBaseUrl;
        _ownsHttpClient = ownsHttpClient;
    }

    public AvailableUpdate? AvailableUpdate { get; private set; }

    public DateTime? LastCheckUtc { get; private set; }

    public event EventHandler? Changed;

    public bool ShouldCheck(TimeSpan maxAge)
        => LastCheckUtc is not { } last || DateTime.UtcNow - last >= maxAge;

    public async Task LoadLastCheckAsync(CancellationToken cancellationToken = default)
    {
        var stored = await _settings.GetAsync(LastCheckKey, cancellationToken);
        if (DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var last))
            LastCheckUtc = last;
    }

    public async Task<AppUpdateCheckResult> CheckAsync(string currentVersion, CancellationToken cancellationToken = default)
    {
        var manifest = await _http.GetFromJsonAsync<AppUpdateManifest>(
            AppUpdatePlatform.ToAbsoluteUrl(_websiteBaseUrl, ManifestPath),
            cancellationToken)
            ?? throw new InvalidOperationException("The update manifest is empty.");

        AvailableUpdate? update = null;
        if (AppUpdateVersion.IsNewer(manifest.Version, currentVersion))
        {
            // A newer release without an installer for this platform counts as up to date here.
            var path = AppUpdatePlatform.ResolveInstallerPath(manifest);
            if (path is not null)
            {
                update = new AvailableUpdate
                {
                    Version = manifest.Version,
                    InstallerUrl = AppUpdatePlatform.ToAbsoluteUrl(_websiteBaseUrl, path),
                    FileName = AppUpdatePlatform.FileNameFromPath(path)
                };
            }
        }

        _logger.LogInformation(
            "Update check: latest {Latest}, running {Current}, installer {Installer}.",
            manifest.Version,
            currentVersion,
            update?.InstallerUrl ?? "none");

        AvailableUpdate = update;
        LastCheckUtc = DateTime.UtcNow;
        await _settings.SetAsync(LastCheckKey, LastCheckUtc.Value.ToString("O", CultureInfo.InvariantCulture), cancellationToken);
        Changed?.Invoke(this, EventArgs.Empty);
        return new AppUpdateCheckResult { Update = update };
    }

    public async Task<string> DownloadAsync(
        AvailableUpdate update,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A folder of its own keeps the installer's real file name, which the OS opener relies on.
        var folder = Path.Combine(Path.GetTempPath(), "teldanor-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var localPath = Path.Combine(folder, update.FileName);

        using var response = await _http.GetAsync(update.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = File.Create(localPath);
        var buffer = new byte[81920];
        long written = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            written += read;
            // Negative tells the page the size is unknown.
            progress?.Report(total is > 0 ? (double)written / total.Value : -1);
        }

        return localPath;
    }

    public void LaunchInstaller(string localPath)
    {
        if (OperatingSystem.IsMacOS())
        {
            Process.Start("open", [localPath]);
        }
        else if (OperatingSystem.IsWindows() && localPath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        {
            Process.Start("msiexec", ["/i", localPath]);
        }
        else if (OperatingSystem.IsWindows())
        {
            Process.Start(new ProcessStartInfo(localPath) { UseShellExecute = true });
        }
        else
        {
            throw new PlatformNotSupportedException("Installers are offered only for macOS and Windows.");
        }
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
            _http.Dispose();
    }
}
