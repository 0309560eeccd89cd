namespace TeldaNor.Core.Runtimes;

/// <summary>
/// Finds commands on PATH without starting them, so resolving a runtime stays cheap.
/// </summary>
public static class CommandLocator
{
    /// <summary>
    /// Returns the full path of the first candidate found, or null. Extra directories are
    /// searched after PATH (GUI launches can have a minimal PATH); a null path means the
    /// process's PATH variable.
    /// </summary>
    public static string? First(IReadOnlyList<string> candidates, IReadOnlyList<string>? extraDirectories, string? path)
    {
        var directories = (path ?? Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Concat(extraDirectories ?? [])
            .ToList();

        // Windows finds "pwsh" as "pwsh.exe", so each PATHEXT extension is tried there too.
        var extensions = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT").Split(';', StringSplitOptions.RemoveEmptyEntries).Prepend(string.Empty).ToList()
            : [string.Empty];

        foreach (var candidate in candidates)
        {
            foreach (var directory in directories)
            {
                foreach (var extension in extensions)
                {
                    var file = Path.Combine(directory, candidate + extension);
                    if (File.Exists(file))
                    {
                        return file;
                    }
                }
            }
        }

        return null;
    }
}
