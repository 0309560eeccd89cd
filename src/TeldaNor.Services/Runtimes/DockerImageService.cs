/*
 * Reports Docker availability and the state of each catalog runtime image, starts the daemon,
 * builds and removes images, and stores per-image base-image overrides and decoration selections.
 * ListAsync probes the host launcher and `docker info`, classifies the result, lists local images
 * only when the daemon answers, and merges each catalog spec with the stored overrides and
 * decorations. BuildAsync generates a Dockerfile from the resolved base image and decoration
 * selection, writes it to a scratch folder and runs `docker build` with the spec's tag. The
 * setters validate and persist settings without rebuilding, which is why their messages ask for a
 * rebuild. Validation failures come back as a result with Succeeded false instead of an exception.
 */
using TeldaNor.Core.Runtimes;

namespace TeldaNor.Services.Runtimes;

public sealed class DockerImageService : IDockerImageService
{
    private readonly IDockerCli _docker;
    private readonly DockerRuntimeFileLocator _files;
    private readonly IDockerHostLauncher _host;
    private readonly IDockerBaseImageStore _bases;
    private readonly IDockerDecorationStore _decorations;
    /// <summary>
    /// Delay before each daemon ping in StartDaemonAsync; a zero or negative value skips the delay
    /// entirely.
    /// </summary>
    private readonly TimeSpan _pollInterval;
    /// <summary>
    /// Number of pings after launching; with the defaults, 40 attempts at 1.5 seconds wait about a
    /// minute before giving up.
    /// </summary>
    private readonly int _pollAttempts;

    /// <summary>
    /// Uses the default polling of 40 attempts spaced 1.5 seconds apart.
    /// </summary>
    public DockerImageService(
        IDockerCli docker,
        DockerRuntimeFileLocator files,
        IDockerHostLauncher host,
        IDockerBaseImageStore bases,
        IDockerDecorationStore decorations)
        : this(docker, files, host, bases, decorations, TimeSpan.FromSeconds(1.5), 40)
    {
    }

    /// <summary>
    /// Lets callers choose the polling, for example a zero interval so StartDaemonAsync pings back
    /// to back without delaying.
    /// </summary>
    public DockerImageService(
        IDockerCli docker,
        DockerRuntimeFileLocator files,
        IDockerHostLauncher host,
        IDockerBaseImageStore bases,
        IDockerDecorationStore decorations,
        TimeSpan pollInterval,
        int pollAttempts)
    {
        _docker = docker;
        _files = files;
        _host = host;
        _bases = bases;
        _decorations = decorations;
        _pollInterval = pollInterval;
        _pollAttempts = pollAttempts;
    }

    public async Task<DockerImageInventory> ListAsync(CancellationToken cancellationToken = default)
    {
        var host = _host.Inspect();
        // The ServerVersion text is reused by StatusFor as the version shown to the user.
        var daemon = await _docker.RunAsync(["info", "--format", "{{.ServerVersion}}"], cancellationToken);
        // Classification also needs the host info, because a missing CLI is reported differently
        // when the host can start Docker.
        var availability = Classify(daemon, host);

        // Only shell out for the image list once we know the daemon is reachable.
        var local = availability == DockerAvailability.Running
            ? await ListLocalImagesAsync(cancellationToken)
            : new Dictionary<string, LocalDockerImage>(StringComparer.OrdinalIgnoreCase);

        // Overrides and decorations are read even when the daemon is down, so every entry still
        // shows its configured base image and decorations.
        var overrides = await _bases.ListAsync(cancellationToken);
        var decorations = await _decorations.ListAsync(cancellationToken);

        // One entry per catalog spec; local images that match no spec are not listed, and specs
        // with no local image appear with IsPresent false.
        var images = DockerRuntimes.Catalog
            .Select(spec => ToManaged(spec, local, overrides, decorations))
            .ToList();

        return new DockerImageInventory
        {
            Availability = availability,
            // Starting only makes sense when Docker is installed but not running.
            CanStartDocker = availability != DockerAvailability.Running && host.CanStart,
            StartButtonLabel = host.StartButtonLabel,
            DockerStatus = StatusFor(availability, daemon),
            HelpMessage = HelpFor(availability, host),
            Images = images,
        };
    }

    public async Task<DockerImageCommandResult> StartDaemonAsync(CancellationToken cancellationToken = default)
    {
        // A daemon that already answers is reported as success without calling the host launcher.
        var status = await _docker.RunAsync(["info", "--format", "{{.ServerVersion}}"], cancellationToken);
        if (status.Succeeded)
        {
            return new DockerImageCommandResult
            {
                Succeeded = true,
                Message = "Docker is already running.",
                Log = status.Output,
            };
        }

        var started = await _host.StartAsync(cancellationToken);
        if (!started.Succeeded)
        {
            // The launcher's own result, message and log included, is passed back unchanged.
            return started;
        }

        // The delay comes before each ping, so the freshly launched daemon gets one interval
        // before the first check; cancelling during the delay throws rather than returning a
        // result.
        for (var attempt = 0; attempt < _pollAttempts; attempt++)
        {
            if (_pollInterval > TimeSpan.Zero)
            {
                await Task.Delay(_pollInterval, cancellationToken);
            }

            var ping = await _docker.RunAsync(["info", "--format", "{{.ServerVersion}}"], cancellationToken);
            if (ping.Succeeded)
            {
                // A blank version falls back to the message without a version number.
                var version = ping.Output.Trim();
                return new DockerImageCommandResult
                {
                    Succeeded = true,
                    Message = string.IsNullOrWhiteSpace(version) ? "Docker is running." : $"Docker {version} is running.",
                    Log = JoinLogs(started.Log, ping.Output),
                };
            }
        }

        // Running out of attempts is reported as not succeeded, but the message tells the user to
        // wait because the launch itself worked.
        return new DockerImageCommandResult
        {
            Succeeded = false,
            Message = "Docker is starting. Wait until it is ready, then refresh.",
            Log = started.Log,
        };
    }

    /// <summary>
    /// Needs a known spec and an existing context folder; the folder is only checked for presence,
    /// since the build runs in a scratch folder holding the generated Dockerfile.
    /// </summary>
    public async Task<DockerImageCommandResult> BuildAsync(string image, CancellationToken cancellationToken = default)
    {
        var spec = DockerRuntimes.TryGetSpec(image);
        if (spec is null)
        {
            return Failed($"Unknown image {image}.");
        }

        var context = _files.GetContextDirectory(spec.ContextFolder);
        if (context is null)
        {
            return Failed($"Dockerfile for {spec.Name} was not found.");
        }

        // An override stored through SetBaseImageAsync wins over the catalog default here.
        var baseImage = await ResolveBaseImageAsync(spec, cancellationToken);
        var decorations = await _decorations.ListAsync(cancellationToken);
        // A missing or null stored selection builds with the empty decoration set.
        var decoration = decorations.TryGetValue(spec.Image, out var chosen) && chosen is not null ? chosen : DockerDecorationSelection.Empty;

        if (!DockerDecorationCatalog.TryGenerateDockerfile(
            baseImage, spec.ScriptType, decoration, out var dockerfile, out var error))
        {
            return Failed(error);
        }

        // The Dockerfile is generated rather than read from the catalog folder, so
        // the build runs in a scratch context holding only that file.
        var scratch = Path.Combine(Path.GetTempPath(), "teldanor-docker-build", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            await File.WriteAllTextAsync(Path.Combine(scratch, "Dockerfile"), dockerfile, cancellationToken);

            // Tagging with spec.Image is what lets ListLocalImagesAsync match the result to its
            // spec by repository:tag.
            var result = await _docker.RunAsync(
                ["build", "--build-arg", $"BASE_IMAGE={baseImage}", "-t", spec.Image, scratch],
                cancellationToken);

            // On failure the message is the first non-blank line of the combined output, falling
            // back to a generic text when the output is blank.
            return new DockerImageCommandResult
            {
                Succeeded = result.Succeeded,
                Message = result.Succeeded ? $"Built {spec.Image}" : FirstLine(result.CombinedOutput, $"Failed to build {spec.Image}."),
                Log = result.CombinedOutput,
            };
        }
        finally
        {
            // Only IOException is swallowed here; any other exception from the delete propagates.
            try
            {
                Directory.Delete(scratch, recursive: true);
            }
            catch (IOException)
            {
                // Leave the scratch on disk rather than fail a build that succeeded.
            }
        }
    }

    /// <summary>
    /// Builds every spec whose context folder exists and collects each build's log under a header
    /// naming the image.
    /// </summary>
    public async Task<DockerImageCommandResult> BuildAllAsync(CancellationToken cancellationToken = default)
    {
        var logs = new List<string>();
        var built = 0;
        var failed = 0;

        // Sequential on purpose: each build streams a lot of output, and a single
        // Docker daemon gains nothing from running them side by side.
        foreach (var spec in DockerRuntimes.Catalog)
        {
            // Specs without a context folder are skipped and counted neither as built nor as
            // failed.
            if (_files.GetContextDirectory(spec.ContextFolder) is null)
            {
                continue;
            }

            // Any BuildAsync failure, including a Dockerfile that cannot be generated, counts as
            // failed and does not stop the loop.
            var result = await BuildAsync(spec.Image, cancellationToken);
            logs.Add($"=== {spec.Image} ===");
            if (!string.IsNullOrWhiteSpace(result.Log))
            {
                logs.Add(result.Log.TrimEnd());
            }

            if (result.Succeeded)
            {
                built++;
            }
            else
            {
                failed++;
            }
        }

        // Zero on both counts means no spec had a context folder, which is reported as a failure.
        if (built == 0 && failed == 0)
        {
            return Failed("No Dockerfiles were found to build.");
        }

        // For example, 3 built and 1 failed gives "Built 3, failed 1" with Succeeded false; 1
        // built and 0 failed gives "Built 1 image".
        return new DockerImageCommandResult
        {
            Succeeded = failed == 0,
            Message = failed > 0 ? $"Built {built}, failed {failed}" : $"Built {built} image{(built == 1 ? "" : "s")}",
            Log = string.Join("\n", logs),
        };
    }

    public async Task<DockerImageCommandResult> RemoveAsync(string image, CancellationToken cancellationToken = default)
    {
        var spec = DockerRuntimes.TryGetSpec(image);
        if (spec is null)
        {
            return Failed($"Unknown image {image}.");
        }

        // Removes by the spec's tag, so only the catalog's tagged image is targeted.
        var result = await _docker.RunAsync(["rmi", spec.Image], cancellationToken);
        return new DockerImageCommandResult
        {
            Succeeded = result.Succeeded,
            Message = result.Succeeded ? $"Removed {spec.Image}" : FirstLine(result.CombinedOutput, $"Failed to remove {spec.Image}."),
            Log = result.CombinedOutput,
        };
    }

    public async Task<DockerImageCommandResult> SetBaseImageAsync(string image, string baseImage, CancellationToken cancellationToken = default)
    {
        var spec = DockerRuntimes.TryGetSpec(image);
        if (spec is null)
        {
            return Failed($"Unknown image {image}.");
        }

        // The normalized value is what gets compared and stored, not the raw input.
        if (!DockerBaseImage.TryNormalize(baseImage, out var normalized, out var error))
        {
            return Failed(error);
        }

        // Picking the catalog default is not an override — clear it so the image
        // tracks DockerRuntimes again instead of pinning the current value.
        if (string.Equals(normalized, spec.BaseImage, StringComparison.OrdinalIgnoreCase))
        {
            await _bases.SetAsync(spec.Image, null, cancellationToken);
            return new DockerImageCommandResult
            {
                Succeeded = true,
                Message = $"Using default {spec.BaseImage}. Rebuild to apply.",
                Log = string.Empty,
            };
        }

        await _bases.SetAsync(spec.Image, normalized, cancellationToken);
        return new DockerImageCommandResult
        {
            Succeeded = true,
            Message = $"Using {normalized}. Rebuild to apply.",
            Log = string.Empty,
        };
    }

    /// <summary>
    /// Clears the stored override whether or not one exists; the message names the catalog default
    /// the next build will use.
    /// </summary>
    public async Task<DockerImageCommandResult> ResetBaseImageAsync(string image, CancellationToken cancellationToken = default)
    {
        var spec = DockerRuntimes.TryGetSpec(image);
        if (spec is null)
        {
            return Failed($"Unknown image {image}.");
        }

        await _bases.SetAsync(spec.Image, null, cancellationToken);
        return new DockerImageCommandResult
        {
            Succeeded = true,
            Message = $"Reset to {spec.BaseImage}. Rebuild to apply.",
            Log = string.Empty,
        };
    }

    public async Task<DockerImageCommandResult> SetDecorationsAsync(
        string image,
        IReadOnlyList<string> decoratorIds,
        string pipPackages,
        string osPackages,
        CancellationToken cancellationToken = default)
    {
        var spec = DockerRuntimes.TryGetSpec(image);
        if (spec is null)
        {
            return Failed($"Unknown image {image}.");
        }

        // The boolean selects pip-style parsing for this list and OS-package parsing for the next;
        // the parsed lists are discarded because only validation is needed here.
        if (!DockerDecorationCatalog.TryParsePackages(pipPackages, true, out _, out var pipError))
        {
            return Failed(pipError);
        }

        if (!DockerDecorationCatalog.TryParsePackages(osPackages, false, out _, out var osError))
        {
            return Failed(osError);
        }

        // Blank ids are skipped; non-blank ids are trimmed before lookup, and the first unknown
        // one rejects the whole request.
        foreach (var decoratorId in decoratorIds)
        {
            if (!string.IsNullOrWhiteSpace(decoratorId) && !DockerDecorationCatalog.IsKnown(decoratorId.Trim()))
            {
                return Failed($"Unknown decoration '{decoratorId.Trim()}'.");
            }
        }

        var selection = DockerDecorationCatalog.Normalize(spec.ScriptType, decoratorIds, pipPackages, osPackages);

        // Validate the whole thing by producing the Dockerfile now, so a combination
        // that cannot build is rejected before it is persisted rather than at build time.
        var baseImage = await ResolveBaseImageAsync(spec, cancellationToken);
        // Uses the same base image resolution as BuildAsync, so the check matches what the next
        // build would generate.
        if (!DockerDecorationCatalog.TryGenerateDockerfile(
            baseImage, spec.ScriptType, selection, out _, out var error))
        {
            return Failed(error);
        }

        // An empty selection is stored as well, which is how decorations are cleared.
        await _decorations.SetAsync(spec.Image, selection, cancellationToken);
        return new DockerImageCommandResult
        {
            Succeeded = true,
            Message = selection.IsEmpty
                ? "Cleared decorations. Rebuild to apply."
                : $"Decorations: {selection.Display}. Rebuild to apply.",
            Log = string.Empty,
        };
    }

    // Applied at build, so overrides show immediately but the built image does not
    // match them until a rebuild.
    private async Task<string> ResolveBaseImageAsync(DockerRuntimeSpec spec, CancellationToken cancellationToken)
    {
        // The whole override map is read on every call; a blank stored value counts as no
        // override.
        var overrides = await _bases.ListAsync(cancellationToken);
        if (overrides.TryGetValue(spec.Image, out var custom) && !string.IsNullOrWhiteSpace(custom))
        {
            return custom;
        }

        return spec.BaseImage;
    }

    /// <summary>
    /// A successful `docker info` means Running regardless of host info.
    /// </summary>
    internal static DockerAvailability Classify(DockerCliResult daemon, DockerHostInfo host)
    {
        if (daemon.Succeeded)
        {
            return DockerAvailability.Running;
        }

        // NotInstalled needs both a missing CLI and no way to start it; if the host can start
        // Docker, a missing CLI still counts as DaemonStopped so the start button stays
        // offered.
        if (daemon.CliNotFound && !host.CanStart)
        {
            return DockerAvailability.NotInstalled;
        }

        return DockerAvailability.DaemonStopped;
    }

    /// <summary>
    /// Any availability other than Running and NotInstalled reads as not running; the Running text
    /// includes the version when `docker info` printed one.
    /// </summary>
    internal static string StatusFor(DockerAvailability availability, DockerCliResult daemon)
        => availability switch
        {
            DockerAvailability.Running => string.IsNullOrWhiteSpace(daemon.Output.Trim())
                ? "Docker is running"
                : $"Docker {daemon.Output.Trim()} is available",
            DockerAvailability.NotInstalled => "Docker is not installed",
            _ => "Docker is not running",
        };

    /// <summary>
    /// Returns no help while running; otherwise the advice depends on availability, whether the
    /// host can start Docker, and the current OS.
    /// </summary>
    internal static string HelpFor(DockerAvailability availability, DockerHostInfo host)
    {
        if (availability == DockerAvailability.Running)
        {
            return string.Empty;
        }

        if (availability == DockerAvailability.NotInstalled)
        {
            return OperatingSystem.IsLinux()
                ? "Install Docker Engine or Docker Desktop, then refresh this page."
                : "Install Docker Desktop, then refresh this page.";
        }

        // Docker is installed but the daemon is not running. Saying "start Docker
        // Desktop" on every platform is wrong on Linux, where it is a service.
        if (host.CanStart)
        {
            return OperatingSystem.IsLinux()
                ? $"{host.ProductName} is installed but the daemon is not running. Start it from TeldaNor — you may be asked for your password."
                : $"{host.ProductName} is installed but not running. Start it from TeldaNor — it can take a minute to come online.";
        }

        // Reached only when the host cannot start Docker, so the user is told to open it
        // themselves.
        if (OperatingSystem.IsWindows())
        {
            return "Docker is installed but Docker Desktop is not running. Open Docker Desktop, then refresh this page.";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "Docker is installed but the daemon is not running. Open Docker Desktop or start your container engine, then refresh this page.";
        }

        return "Docker is installed but the daemon is not running. Start the Docker service, then refresh this page.";
    }

    /// <summary>
    /// A failed `docker images` call yields an empty map, so every spec then shows as not present.
    /// </summary>
    private async Task<Dictionary<string, LocalDockerImage>> ListLocalImagesAsync(CancellationToken cancellationToken)
    {
        // Each line: repository:tag, id, size, age, separated by tabs.
        var result = await _docker.RunAsync(
            ["images", "--format", "{{.Repository}}:{{.Tag}}\t{{.ID}}\t{{.Size}}\t{{.CreatedSince}}"],
            cancellationToken);

        var images = new Dictionary<string, LocalDockerImage>(StringComparer.OrdinalIgnoreCase);
        if (!result.Succeeded)
        {
            return images;
        }

        foreach (var line in result.Output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Missing tab columns become null through ElementAtOrDefault rather than throwing.
            var parts = line.Split('\t');
            var name = parts[0].Trim();

            // Untagged builds show as <none>:<none>; they are not managed images.
            if (name.Length == 0 || name.Contains("<none>", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Keys compare case-insensitively, and a later line with the same name replaces the
            // earlier one.
            images[name] = new LocalDockerImage(
                name,
                parts.ElementAtOrDefault(1)?.Trim(),
                parts.ElementAtOrDefault(2)?.Trim(),
                parts.ElementAtOrDefault(3)?.Trim());
        }

        return images;
    }

    /// <summary>
    /// Builds one catalog entry from its spec, the local image found under its tag, and the stored
    /// override and decorations.
    /// </summary>
    private DockerManagedImage ToManaged(
        DockerRuntimeSpec spec,
        Dictionary<string, LocalDockerImage> local,
        IReadOnlyDictionary<string, string> overrides,
        IReadOnlyDictionary<string, DockerDecorationSelection> decorations)
    {
        local.TryGetValue(spec.Image, out var found);

        var hasOverride = overrides.TryGetValue(spec.Image, out var custom) && !string.IsNullOrWhiteSpace(custom);
        // The null-forgiving operator is backed by hasOverride, which is only true when custom is
        // non-blank.
        var baseImage = hasOverride ? custom! : spec.BaseImage;

        decorations.TryGetValue(spec.Image, out var decoration);

        return new DockerManagedImage
        {
            Name = spec.Name,
            Image = spec.Image,
            ScriptType = spec.ScriptType,
            ContextFolder = spec.ContextFolder,
            DefaultBaseImage = spec.BaseImage,
            BaseImage = baseImage,
            IsCustom = hasOverride && !string.Equals(baseImage, spec.BaseImage, StringComparison.OrdinalIgnoreCase),
            IsPresent = found is not null,
            CanBuild = _files.GetContextDirectory(spec.ContextFolder) is not null,
            ImageId = found?.Id,
            Size = found?.Size,
            Created = found?.Created,
            Decorations = decoration ?? DockerDecorationSelection.Empty,
        };
    }

    /// <summary>
    /// The message doubles as the log so callers that only show the log still see the reason.
    /// </summary>
    private static DockerImageCommandResult Failed(string message)
        => new() { Succeeded = false, Message = message, Log = message };

    /// <summary>
    /// For example, "\n   \nError: denied\nmore" returns "Error: denied"; blank or whitespace-only
    /// text returns the fallback.
    /// </summary>
    private static string FirstLine(string text, string fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return fallback;
        }

        foreach (var line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0)
            {
                return trimmed;
            }
        }

        return fallback;
    }

    /// <summary>
    /// A blank side is dropped; otherwise the first log loses trailing whitespace and the two are
    /// joined by one newline.
    /// </summary>
    private static string JoinLogs(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first))
        {
            return second;
        }

        if (string.IsNullOrWhiteSpace(second))
        {
            return first;
        }

        return first.TrimEnd() + "\n" + second;
    }

    /// <summary>
    /// Holds one parsed `docker images` row; Id, Size and Created are null when their column was
    /// missing.
    /// </summary>
    private sealed record LocalDockerImage(string Name, string Id, string Size, string Created);
}
