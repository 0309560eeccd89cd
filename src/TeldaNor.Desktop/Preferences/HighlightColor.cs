using System.Globalization;
using Avalonia.Media;

namespace TeldaNor.Desktop.Preferences;

/// <summary>
/// The timestamp highlight colour as it is stored and typed: a hex string of the form #RRGGBB.
/// </summary>
public static class HighlightColor
{
    /// <summary>
    /// The app's accent violet, the first of the preference presets.
    /// </summary>
    public static Color Default { get; } = Color.FromRgb(0x6D, 0x5A, 0xE1);

    public static string ToHex(Color color)
        => color.A == 0xFF
            ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
            : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// Accepts six or eight hex digits with or without the leading #, so half-typed input such as
    /// "#6D5" is not taken for a colour.
    /// </summary>
    public static bool TryParse(string? value, out Color color)
    {
        color = Default;
        var hex = value?.Trim().TrimStart('#') ?? string.Empty;
        if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
        {
            return false;
        }

        color = Color.FromUInt32(hex.Length == 6 ? 0xFF000000 | argb : argb);
        return true;
    }
}
