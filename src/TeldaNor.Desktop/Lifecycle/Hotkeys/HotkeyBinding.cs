using Avalonia.Input;

namespace TeldaNor.Desktop.Lifecycle.Hotkeys;

/// <summary>
/// A key plus modifiers, serialized as an invariant-culture <see cref="KeyGesture"/> string
/// (for example <c>Ctrl+Shift+E</c>).
/// </summary>
public sealed record HotkeyBinding(Key Key, KeyModifiers Modifiers)
{
    public const string DefaultGesture = "Ctrl+Shift+E";

    /// <summary>
    /// Initialized through ParseOrDefault, whose TryParse assigns Default first, so during this
    /// initializer that value is still null.
    /// </summary>
    public static HotkeyBinding Default { get; } = ParseOrDefault(DefaultGesture);

    /// <summary>Avalonia's invariant gesture string, e.g. <c>Ctrl+Shift+E</c>.</summary>
    public string ToGestureString()
    {
        return new KeyGesture(Key, Modifiers).ToString();
    }

    public static HotkeyBinding ParseOrDefault(string? value)
    {
        if (TryParse(value, out var binding))
        {
            return binding;
        }

        if (TryParse(DefaultGesture, out var fallback))
        {
            return fallback;
        }

        // Should never happen (the default gesture is a literal); harden to an E-based gesture.
        return new HotkeyBinding(Key.E, KeyModifiers.Control | KeyModifiers.Shift);
    }

    public static bool TryParse(string? value, out HotkeyBinding binding)
    {
        // Output defaults to Default so callers get a usable binding even when false is returned.
        binding = Default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        try
        {
            var gesture = KeyGesture.Parse(value.Trim());
            // A missing key or a bare modifier key has no registration meaning.
            if (gesture.Key is Key.None or Key.LWin or Key.RWin or (>= Key.LeftShift and <= Key.RightAlt))
            {
                return false;
            }

            binding = new HotkeyBinding(gesture.Key, gesture.KeyModifiers);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Human-readable label for the current OS (Cmd/Option glyphs on macOS).</summary>
    public static string DisplayLabel(string? value)
    {
        // An invalid value is shown as the default gesture, matching what Rebind registers.
        var binding = ParseOrDefault(value);
        var gesture = binding.ToGestureString();
        if (OperatingSystem.IsMacOS())
        {
            // Longer prefixes are replaced first; Ctrl maps to Cmd here, so the label on macOS
            // reads as Command.
            return gesture
                .Replace("Ctrl+", "⌘", StringComparison.OrdinalIgnoreCase)
                .Replace("Control+", "⌘", StringComparison.OrdinalIgnoreCase)
                .Replace("Meta+", "⌘", StringComparison.OrdinalIgnoreCase)
                .Replace("Alt+", "⌥", StringComparison.OrdinalIgnoreCase)
                .Replace("Shift+", "⇧", StringComparison.OrdinalIgnoreCase);
        }

        return gesture;
    }
}
