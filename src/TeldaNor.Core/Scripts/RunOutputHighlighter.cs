/*
 * Splits run output into lines and separates each line's leading timestamp from the rest of the
 * line, so the two parts can be shown differently. For each line, joining Timestamp and Rest gives
 * back the original text.
 */
using System.Text.RegularExpressions;

namespace TeldaNor.Core.Scripts;

public sealed record RunOutputLine(string Timestamp, string Rest)
{
    public bool HasTimestamp => Timestamp.Length > 0;
}

public static class RunOutputHighlighter
{
    // ISO-8601 style prefixes; tolerate an optional surrounding bracket pair.
    private static readonly Regex LeadingTimestamp = new(
        @"^(?<ts>\[?\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(?:\.\d+)?(?:Z|[+-]\d{2}:?\d{2})?\]?)(?<space>\s+)(?<rest>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static IReadOnlyList<RunOutputLine> Parse(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null or empty input still yields one blank line, so callers always get at least one
            // entry.
            return new[] { new RunOutputLine(string.Empty, string.Empty) };
        }

        // CRLF is replaced first so it counts as one break, not two; for example "a\r\nb" gives
        // two lines, not three.
        var parts = text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
        var result = new List<RunOutputLine>(parts.Length);

        foreach (var raw in parts)
        {
            var match = LeadingTimestamp.Match(raw);
            // A stamp needs whitespace after it, so a line holding only a timestamp does not match
            // and stays whole in Rest.
            if (match.Success)
            {
                // timestamp field includes the captured whitespace so the
                // original text can be reconstructed byte-for-byte.
                var ts = match.Groups["ts"].Value + match.Groups["space"].Value;
                result.Add(new RunOutputLine(ts, match.Groups["rest"].Value));
            }
            else
            {
                result.Add(new RunOutputLine(string.Empty, raw));
            }
        }

        return result;
    }
}
