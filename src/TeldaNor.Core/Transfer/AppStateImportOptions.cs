/*
 * Flags that choose which areas an import replaces: catalog, settings, runtimes and Docker images.
 * Every flag defaults to false.
 */
namespace TeldaNor.Core.Transfer;

public sealed class AppStateImportOptions
{
    public bool ReplaceCatalog { get; init; }

    public bool ReplaceSettings { get; init; }

    public bool ReplaceRuntimes { get; init; }

    public bool ReplaceDocker { get; init; }

    public static AppStateImportOptions AllReplaceable { get; } = new()
    {
        ReplaceCatalog = true,
        ReplaceSettings = true,
        ReplaceRuntimes = true,
        ReplaceDocker = true,
    };

    /// <summary>
    /// Only ReplaceCatalog is set, so the other three flags stay false.
    /// </summary>
    public static AppStateImportOptions ScriptsOnly { get; } = new()
    {
        ReplaceCatalog = true,
    };
}
