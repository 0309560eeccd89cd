/*
 * Hotkey service that reports no support, rejects every registration, and treats unregister and
 * dispose as no-ops.
 */
namespace TeldaNor.Desktop.Lifecycle.Hotkeys;

public sealed class UnsupportedGlobalHotkeyService : IGlobalHotkeyService
{
    public bool IsSupported => false;

    public bool TryRegister(HotkeyBinding binding, Action onPressed) => false;

    public void Unregister()
    {
    }

    public void Dispose()
    {
    }
}
