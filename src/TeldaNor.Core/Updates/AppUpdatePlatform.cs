/*
 * Picks the installer for the current machine from an update manifest and turns it into a download
 * URL and a file name. ResolvePlatformKey maps the OS and CPU to a manifest key.
 * ResolveInstallerPath then looks that key up and takes a pkg on macOS or an msi on Windows,
 * preferring the plain entry over the versioned one. ToAbsoluteUrl and FileNameFromPath then work
 * on the chosen string.
 */
using System.Runtime.InteropServices;

namespace TeldaNor.Core.Updates;

public static class AppUpdatePlatform
{
    public static string? ResolvePlatformKey(
        OSPlatform? os = null,
        Architecture? architecture = null)
    {
        // Passing os or architecture overrides detection, which lets callers resolve a key for a
        // machine other than the current one.
        var resolvedOs = os
            ?? (OperatingSystem.IsMacOS()
                ? OSPlatform.OSX
                : OperatingSystem.IsWindows()
                    ? OSPlatform.Windows
                    : OSPlatform.Linux);
        var arch = architecture ?? RuntimeInformation.OSArchitecture;

        if (resolvedOs == OSPlatform.OSX)
        {
            return arch switch
            {
                Architecture.Arm64 => "osx-arm64",
                Architecture.X64 => "osx-x64",
                _ => null,
            };
        }

        if (resolvedOs == OSPlatform.Windows)
        {
            // Both x64 and Arm64 Windows share the one win-x64 key; Linux and any other OS get no
            // key, and so no installer.
            return arch is Architecture.X64 or Architecture.Arm64 ? "win-x64" : null;
        }

        return null;
    }

    public static string? ResolveInstallerPath(AppUpdateManifest manifest, string? platformKey = null)
    {
        platformKey ??= ResolvePlatformKey();
        if (platformKey == null)
        {
            return null;
        }

        // The lookup uses the dictionary's own comparer, and an entry that is present but null is
        // treated the same as a missing one.
        if (!manifest.Files.TryGetValue(platformKey, out var files) || files == null)
        {
            return null;
        }

        if (platformKey.StartsWith("osx-", StringComparison.OrdinalIgnoreCase))
        {
            return FirstNonEmpty(files.Pkg, files.VersionedPkg);
        }

        if (platformKey.StartsWith("win-", StringComparison.OrdinalIgnoreCase))
        {
            return FirstNonEmpty(files.Msi, files.VersionedMsi);
        }

        return null;
    }

    public static string ToAbsoluteUrl(string websiteBaseUrl, string pathOrUrl)
    {
        // The scheme check keeps only http and https absolute URLs as they are; a leading-slash
        // path can parse as an absolute file URI on some systems, and it goes on to the join below
        // instead.
        if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var absolute)
            && (absolute.Scheme == Uri.UriSchemeHttp
                || absolute.Scheme == Uri.UriSchemeHttps))
        {
            return absolute.ToString();
        }

        // Trailing slashes on the base are cut and exactly one slash is added if the path lacks
        // one, so "/dl/a.msi" and "dl/a.msi" join the same way.
        var baseUrl = websiteBaseUrl.TrimEnd('/');
        var path = pathOrUrl.StartsWith('/') ? pathOrUrl : "/" + pathOrUrl;
        return baseUrl + path;
    }

    public static string FileNameFromPath(string pathOrUrl)
    {
        // Trailing slashes are dropped before the last segment is taken, so "dl/a.msi/" gives
        // "a.msi", and a string with no slash is returned whole.
        var trimmed = pathOrUrl.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        return slash < 0 ? trimmed : trimmed[(slash + 1)..];
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Whitespace-only entries are skipped, and the value that is chosen comes back
                // trimmed.
                return value.Trim();
            }
        }

        return null;
    }
}
