/*
 * Parses release version strings and compares them to decide whether an offered update is newer.
 */
namespace TeldaNor.Core.Updates;

public static class AppUpdateVersion
{
    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = text.Trim();
        // Build metadata after "+" is cut first, then prerelease text after "-", so "1.4.0-beta+7"
        // parses as 1.4.0.
        var plus = normalized.IndexOf('+');
        if (plus >= 0)
        {
            normalized = normalized[..plus];
        }

        var dash = normalized.IndexOf('-');
        if (dash >= 0)
        {
            normalized = normalized[..dash];
        }

        return Version.TryParse(normalized, out version);
    }

    public static bool IsNewer(string? latest, string? current)
    {
        if (!TryParse(latest, out var latestVersion))
        {
            return false;
        }

        // An unreadable current version counts as older, so any valid latest version wins; an
        // unreadable latest version never counts as newer.
        if (!TryParse(current, out var currentVersion))
        {
            return true;
        }

        // Version treats missing parts as lower than zero, so "1.4.0" counts as newer than "1.4".
        return latestVersion > currentVersion;
    }
}
