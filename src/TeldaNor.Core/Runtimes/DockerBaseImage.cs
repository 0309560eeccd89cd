using System.Text.RegularExpressions;

namespace TeldaNor.Core.Runtimes;

/// <summary>
/// Checks a base image reference before it is stored, since it is written into a Dockerfile's
/// FROM line.
/// </summary>
public static class DockerBaseImage
{
    // [registry[:port]/]path[/path...][:tag][@sha256:digest], the grammar docker accepts.
    private static readonly Regex Reference = new(
        @"^[a-z0-9]+(?:[._-][a-z0-9]+)*(?::[0-9]+)?(?:/[a-z0-9]+(?:(?:[._]|__|-+)[a-z0-9]+)*)*(?::[A-Za-z0-9_][A-Za-z0-9_.-]{0,127})?(?:@sha256:[a-f0-9]{64})?$",
        RegexOptions.CultureInvariant);

    public static bool TryNormalize(string input, out string normalized, out string error)
    {
        normalized = (input ?? string.Empty).Trim();
        error = string.Empty;

        if (normalized.Length == 0)
        {
            error = "Enter a base image, e.g. python:3.12-slim.";
            return false;
        }

        if (normalized.Length > 255 || !Reference.IsMatch(normalized))
        {
            error = $"'{normalized}' is not a valid image reference.";
            return false;
        }

        return true;
    }
}
