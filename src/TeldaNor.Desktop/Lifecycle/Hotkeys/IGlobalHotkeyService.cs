/*
 * Contract for registering one global hotkey with a callback, released on dispose.
 */
#nullable enable

using System;

namespace TeldaNor.Desktop.Lifecycle.Hotkeys;

public interface IGlobalHotkeyService : IDisposable
{
    bool IsSupported { get; }

    /// <summary>
    /// Returns false rather than throwing when the binding cannot be registered.
    /// </summary>
    bool TryRegister(HotkeyBinding binding, Action onPressed);

    void Unregister();
}
