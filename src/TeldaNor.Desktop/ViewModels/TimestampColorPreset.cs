using Avalonia.Media;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>A named, fixed color choice for timestamped transcript lines. Both
/// <see cref="Color"/> and <see cref="Brush"/> are parsed from the same hex literal,
/// so they always describe the same color.</summary>
public sealed record TimestampColorPreset(string Name, string Hex)
{
    /// <summary>The raw color parsed from <see cref="Hex"/>.</summary>
    public Color Color => Color.Parse(Hex);

    /// <returns>A fully opaque brush of <see cref="Color"/>.</returns>
    public IBrush Brush => new SolidColorBrush(Color, opacity: 1);
}
