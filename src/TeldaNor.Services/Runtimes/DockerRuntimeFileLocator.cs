using System;
using System.IO;

namespace TeldaNor.Services.Runtimes;

/// <summary>
/// Resolves the repository-level <c>docker/runtimes</c> directory.
/// </summary>
public sealed class DockerRuntimeFileLocator
{
    private readonly string _runtimesRoot;

    /// <summary>
    /// A null, empty or whitespace root triggers discovery; discovery can still yield null, which
    /// makes every GetContextDirectory call return null.
    /// </summary>
    public DockerRuntimeFileLocator(string? runtimesRoot = null)
    {
        _runtimesRoot = string.IsNullOrWhiteSpace(runtimesRoot)
            ? Discover()
            : runtimesRoot;
    }

    public string RuntimesRoot => _runtimesRoot;

    /// <summary>
    /// Returns an absolute context folder for the given runtime context name,
    /// or null when the folder or its Dockerfile cannot be located.
    /// </summary>
    public string? GetContextDirectory(string contextFolder)
    {
        if (string.IsNullOrWhiteSpace(_runtimesRoot) || string.IsNullOrWhiteSpace(contextFolder))
            return null;

        var folder = Path.Combine(_runtimesRoot, contextFolder);
        var dockerfile = Path.Combine(folder, "Dockerfile");
        // A folder without a Dockerfile is reported as missing, the same as an absent folder.
        return File.Exists(dockerfile) ? folder : null;
    }

    /// <summary>
    /// Walks up from the working directory and the application base directory
    /// looking for a repository that contains <c>docker/runtimes</c> or
    /// <c>DevOps/runtimes</c>.
    /// </summary>
    public static string? Discover()
    {
        // The application base directory is searched before the working directory, so a match
        // above the binaries wins over one above the working directory.
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            for (var current = new DirectoryInfo(start); current is not null; current = current.Parent)
            {
                // At each level docker/runtimes is tried before DevOps/runtimes; the first hit,
                // nearest the start, is returned.
                foreach (var relativePath in new[]
                         {
                             Path.Combine("docker", "runtimes"),
                             Path.Combine("DevOps", "runtimes"),
                         })
                {
                    var candidate = Path.Combine(current.FullName, relativePath);
                    if (LooksLikeRuntimesRoot(candidate))
                        return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A folder counts only if it holds python/Dockerfile, so an unrelated docker/runtimes
    /// directory is skipped.
    /// </summary>
    private static bool LooksLikeRuntimesRoot(string path)
    {
        return Directory.Exists(path)
               && File.Exists(Path.Combine(path, "python", "Dockerfile"));
    }
}
