using System.ComponentModel;
using System.Diagnostics;
using TeldaNor.Core.Runtimes;

namespace TeldaNor.Services.Runtimes;

/// <summary>
/// Finds and starts the local Docker host: Docker Desktop on Windows and macOS, and on Linux
/// Docker Desktop or the Docker Engine service (which asks for a password through pkexec).
/// </summary>
public sealed class DockerHostLauncher : IDockerHostLauncher
{
    private const string DockerDesktop = "Docker Desktop";
    private const string DockerEngine = "Docker Engine";

    /// <summary>
    /// Finding any one of these unit files counts as Docker Engine being installed.
    /// </summary>
    private static readonly string[] EngineUnitFiles =
    [
        "/usr/lib/systemd/system/docker.service",
        "/lib/systemd/system/docker.service",
        "/etc/systemd/system/docker.service",
    ];

    public DockerHostInfo Inspect()
    {
        var host = FindHost();
        return host is null
            ? new DockerHostInfo { CanStart = false, ProductName = "Docker", StartButtonLabel = "Start Docker" }
            : new DockerHostInfo { CanStart = true, ProductName = host.Value.Product, StartButtonLabel = $"Start {host.Value.Product}" };
    }

    public async Task<DockerImageCommandResult> StartAsync(CancellationToken cancellationToken = default)
    {
        var host = FindHost();
        if (host is null)
        {
            return new DockerImageCommandResult
            {
                Succeeded = false,
                Message = "Docker is not installed, so it cannot be started.",
            };
        }

        var (product, fileName, arguments) = host.Value;
        // Docker Desktop's executable keeps running as the app, so only the launchers that return
        // (open, systemctl) are read and waited for.
        var waits = !OperatingSystem.IsWindows();
        // Redirecting output requires UseShellExecute to be off. ArgumentList passes each argument
        // as a separate item, without shell quoting.
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = waits,
            RedirectStandardError = waits,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(startInfo)!;
            if (waits)
            {
                // Both streams are read before waiting for exit, so a full output pipe cannot
                // stall the child while the wait is pending.
                var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
                var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
                await process.WaitForExitAsync(cancellationToken);
                // Stdout and stderr are joined, and on failure the first line becomes the message.
                var log = (await stdout + await stderr).Trim();
                if (process.ExitCode != 0)
                {
                    return new DockerImageCommandResult
                    {
                        Succeeded = false,
                        Message = string.IsNullOrWhiteSpace(log) ? $"Could not start {product}." : log.Split('\n')[0].Trim(),
                        Log = log,
                    };
                }

                return new DockerImageCommandResult { Succeeded = true, Message = $"Starting {product}…", Log = log };
            }

            // On Windows this reports only that the executable launched, not that Docker is ready.
            return new DockerImageCommandResult { Succeeded = true, Message = $"Starting {product}…" };
        }
        catch (Win32Exception ex)
        {
            return new DockerImageCommandResult { Succeeded = false, Message = $"Could not start {product}: {ex.Message}", Log = ex.Message };
        }
    }

    /// <summary>
    /// Product name and the command that starts it, or null when nothing startable is installed.
    /// </summary>
    private static (string Product, string FileName, string[] Arguments)? FindHost()
    {
        if (OperatingSystem.IsWindows())
        {
            var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Docker", "Docker", "Docker Desktop.exe");
            return File.Exists(exe) ? (DockerDesktop, exe, []) : null;
        }

        if (OperatingSystem.IsMacOS())
        {
            return Directory.Exists("/Applications/Docker.app") ? (DockerDesktop, "open", ["-a", "Docker"]) : null;
        }

        // On Linux both routes go through systemctl, so without it nothing counts as startable.
        if (CommandLocator.First(["systemctl"], null, null) is not { } systemctl)
        {
            return null;
        }

        // Docker Desktop is checked first, so a machine with both gets Docker Desktop.
        if (Directory.Exists("/opt/docker-desktop"))
        {
            return (DockerDesktop, systemctl, ["--user", "start", "docker-desktop"]);
        }

        // pkexec runs systemctl as root after asking for the password. Without pkexec, Engine is
        // not offered even when installed.
        if (EngineUnitFiles.Any(File.Exists) && CommandLocator.First(["pkexec"], null, null) is { } pkexec)
        {
            return (DockerEngine, pkexec, [systemctl, "start", "docker"]);
        }

        return null;
    }
}
