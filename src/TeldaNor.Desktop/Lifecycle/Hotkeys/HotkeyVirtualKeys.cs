/*
 * Translates an Avalonia key and modifier set into the numbers two native hotkey APIs expect:
 * Win32 virtual-key codes and MOD_* flags for RegisterHotKey, and Carbon key codes and modifier
 * masks for RegisterEventHotKey. Each TryGet method returns false for keys it has no entry for, so
 * a caller can refuse the binding instead of registering the wrong key. The methods are pure and
 * share no state.
 */
using Avalonia.Input;

namespace TeldaNor.Desktop.Lifecycle.Hotkeys;

/// <summary>Maps Avalonia keys to Win32 virtual-key codes and modifier flags.</summary>
internal static class HotkeyVirtualKeys
{
    /// <summary>
    /// Letters and top-row digits map to their ASCII codes, which Win32 uses as their virtual-key
    /// codes, so Key.C gives 'A' + 2 = 0x43. Number-pad keys start at 0x60, so NumPad7 gives 0x67.
    /// Zero marks an unmapped key, which works because no entry in this table yields 0.
    /// </summary>
    public static bool TryGetVirtualKey(Key key, out uint virtualKey)
    {
        virtualKey = key switch
        {
            >= Key.A and <= Key.Z => (uint)('A' + (key - Key.A)),
            >= Key.D0 and <= Key.D9 => (uint)('0' + (key - Key.D0)),
            >= Key.NumPad0 and <= Key.NumPad9 => (uint)(0x60 + (key - Key.NumPad0)),
            Key.F1 => 0x70u,
            Key.F2 => 0x71u,
            Key.F3 => 0x72u,
            Key.F4 => 0x73u,
            Key.F5 => 0x74u,
            Key.F6 => 0x75u,
            Key.F7 => 0x76u,
            Key.F8 => 0x77u,
            Key.F9 => 0x78u,
            Key.F10 => 0x79u,
            Key.F11 => 0x7Au,
            Key.F12 => 0x7Bu,
            Key.Space => 0x20u,
            Key.Return => 0x0Du,
            Key.Tab => 0x09u,
            Key.Escape => 0x1Bu,
            Key.Back => 0x08u,
            Key.Delete => 0x2Eu,
            Key.Insert => 0x2Du,
            Key.Home => 0x24u,
            Key.End => 0x23u,
            Key.PageUp => 0x21u,
            Key.PageDown => 0x22u,
            Key.Left => 0x25u,
            Key.Right => 0x27u,
            Key.Up => 0x26u,
            Key.Down => 0x28u,
            Key.OemComma => 0xBCu,
            Key.OemPeriod => 0xBEu,
            Key.OemMinus => 0xBDu,
            Key.OemPlus => 0xBBu,
            Key.OemQuestion => 0xBFu,
            Key.OemSemicolon => 0xBAu,
            Key.OemQuotes => 0xDEu,
            Key.OemOpenBrackets => 0xDBu,
            Key.OemCloseBrackets => 0xDDu,
            Key.OemPipe => 0xDCu,
            Key.OemTilde => 0xC0u,
            _ => 0,
        };

        return virtualKey != 0;
    }

    /// <summary>Carbon <c>kVK_*</c> virtual-key codes for macOS global hotkeys.</summary>
    public static bool TryGetMacVirtualKey(Key key, out uint virtualKey)
    {
        // Carbon letter codes follow positions on the physical ANSI keyboard rather than the
        // alphabet, so letters need an explicit table instead of an offset.
        if (key >= Key.A && key <= Key.Z)
        {
            virtualKey = key switch
            {
                Key.A => 0u,
                Key.B => 11u,
                Key.C => 8u,
                Key.D => 2u,
                Key.E => 14u,
                Key.F => 3u,
                Key.G => 5u,
                Key.H => 4u,
                Key.I => 34u,
                Key.J => 38u,
                Key.K => 40u,
                Key.L => 37u,
                Key.M => 46u,
                Key.N => 45u,
                Key.O => 31u,
                Key.P => 35u,
                Key.Q => 12u,
                Key.R => 15u,
                Key.S => 1u,
                Key.T => 17u,
                Key.U => 32u,
                Key.V => 9u,
                Key.W => 13u,
                Key.X => 7u,
                Key.Y => 16u,
                Key.Z => 6u,
                _ => 0,
            };

            // Key.A has Carbon code 0, the same value as the unmapped marker, so it is accepted
            // explicitly.
            return virtualKey != 0 || key == Key.A;
        }

        if (key >= Key.D0 && key <= Key.D9)
        {
            virtualKey = key switch
            {
                Key.D0 => 29u,
                Key.D1 => 18u,
                Key.D2 => 19u,
                Key.D3 => 20u,
                Key.D4 => 21u,
                Key.D5 => 23u,
                Key.D6 => 22u,
                Key.D7 => 26u,
                Key.D8 => 28u,
                Key.D9 => 25u,
                _ => 0,
            };

            return virtualKey != 0 || key == Key.D0;
        }

        // Only function, editing, whitespace and arrow keys are covered here. Number-pad and
        // punctuation keys have no entry, so they fail on macOS even though the Windows table
        // accepts them.
        virtualKey = key switch
        {
            Key.F1 => 122u,
            Key.F2 => 120u,
            Key.F3 => 99u,
            Key.F4 => 118u,
            Key.F5 => 96u,
            Key.F6 => 97u,
            Key.F7 => 98u,
            Key.F8 => 100u,
            Key.F9 => 101u,
            Key.F10 => 109u,
            Key.F11 => 103u,
            Key.F12 => 111u,
            Key.Return => 36u,
            Key.Space => 49u,
            Key.Tab => 48u,
            Key.Escape => 53u,
            Key.Back => 51u,
            Key.Delete => 117u,
            Key.Left => 123u,
            Key.Right => 124u,
            Key.Down => 125u,
            Key.Up => 126u,
            Key.Home => 115u,
            Key.End => 119u,
            Key.PageUp => 116u,
            Key.PageDown => 121u,
            _ => 0,
        };

        return virtualKey != 0;
    }

    /// <summary>
    /// Produces RegisterHotKey flags: MOD_ALT 0x1, MOD_CONTROL 0x2, MOD_SHIFT 0x4 and MOD_WIN 0x8.
    /// For example, Ctrl+Shift gives 0x2 | 0x4 = 0x6. An empty modifier set gives 0, which
    /// registers the bare key.
    /// </summary>
    public static uint ToWindowsModifiers(KeyModifiers modifiers)
    {
        var flags = 0u;

        if (modifiers.HasFlag(KeyModifiers.Control))
            flags |= 0x0002u;

        if (modifiers.HasFlag(KeyModifiers.Alt))
            flags |= 0x0001u;

        if (modifiers.HasFlag(KeyModifiers.Shift))
            flags |= 0x0004u;

        if (modifiers.HasFlag(KeyModifiers.Meta))
            flags |= 0x0008u;

        return flags;
    }

    /// <summary>
    /// Produces Carbon modifier masks: cmdKey 0x100, shiftKey 0x200, optionKey 0x800 and controlKey
    /// 0x1000.
    /// </summary>
    public static uint ToMacModifiers(KeyModifiers modifiers)
    {
        var flags = 0u;

        if (modifiers.HasFlag(KeyModifiers.Shift))
            flags |= 0x0200u;

        if (modifiers.HasFlag(KeyModifiers.Alt))
            flags |= 0x0800u;

        // On macOS, Control and Meta both fold into the Command mask, so Ctrl+Shift gives 0x100 |
        // 0x200 = 0x300 and 0x1000 is never set. On other systems, each modifier keeps its own
        // mask.
        if (OperatingSystem.IsMacOS())
        {
            if (modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta))
                flags |= 0x0100u;
        }
        else
        {
            if (modifiers.HasFlag(KeyModifiers.Control))
                flags |= 0x1000u;

            if (modifiers.HasFlag(KeyModifiers.Meta))
                flags |= 0x0100u;
        }

        return flags;
    }
}
