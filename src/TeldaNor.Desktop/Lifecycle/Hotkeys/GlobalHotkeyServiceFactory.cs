/*
 * Picks the global hotkey implementation for the running operating system: macOS first, then
 * Windows, and otherwise an unsupported fallback.
 */
namespace TeldaNor.Desktop.Lifecycle.Hotkeys;

public static class GlobalHotkeyServiceFactory
{
    public static IGlobalHotkeyService Create()
    {
        if (OperatingSystem.IsMacOS())
        {
            return new MacGlobalHotkeyService();
        }

        if (OperatingSystem.IsWindows())
        {
            return new WindowsGlobalHotkeyService();
        }

        return new UnsupportedGlobalHotkeyService();
    }
}
