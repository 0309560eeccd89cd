/*
 * Registers one system-wide hotkey through Carbon and runs a callback on the Avalonia UI thread
 * when it fires. A single application event handler for hotkey-pressed events is installed on the
 * first registration and kept until disposal. Each TryRegister replaces the previous hotkey. The
 * callback is shared between the registering thread and the Carbon handler under _gate. Dispose
 * removes both the hotkey and the handler, after which TryRegister returns false.
 */
using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace TeldaNor.Desktop.Lifecycle.Hotkeys;

[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacGlobalHotkeyService : IGlobalHotkeyService
{
    private const uint EventClassKeyboard = 0x6B657962; // 'keyb'
    private const uint EventHotKeyPressed = 5;
    private const uint EventParamDirectObject = 0x2D2D2D2D; // '----'
    private const uint TypeEventHotKeyId = 0x686B6964; // 'hkid'
    private const uint HotkeySignature = 0x45475343; // 'EGSC'
    private const uint HotkeyId = 1;

    private readonly object _gate = new();
    /// <summary>
    /// Held in a field so the delegate stays reachable for as long as Carbon holds its function
    /// pointer; a collected delegate would leave native code calling into freed memory.
    /// </summary>
    private readonly EventHandlerProc _handler;

    private IntPtr _handlerRef;
    private IntPtr _hotKeyRef;
    private Action? _onPressed;
    private bool _handlerInstalled;
    private bool _disposed;

    public MacGlobalHotkeyService()
    {
        _handler = HandleHotKey;
    }

    public bool IsSupported => OperatingSystem.IsMacOS();

    public bool TryRegister(HotkeyBinding binding, Action onPressed)
    {
        if (!IsSupported || _disposed)
            return false;

        if (!HotkeyVirtualKeys.TryGetMacVirtualKey(binding.Key, out var virtualKeyCode))
            return false;

        var modifiers = HotkeyVirtualKeys.ToMacModifiers(binding.Modifiers);

        lock (_gate)
        {
            // The earlier hotkey is dropped first, so at most one registration is live, and if any
            // later step fails the old hotkey stays gone.
            UnregisterCore();
            _onPressed = onPressed;

            if (!EnsureHandlerInstalled())
                return false;

            // HandleHotKey does not read this id back from the event, so any hotkey-pressed event
            // reaching the handler runs the current callback.
            var id = new EventHotKeyId
            {
                Signature = HotkeySignature,
                Id = HotkeyId,
            };

            var status = RegisterEventHotKey(
                virtualKeyCode,
                modifiers,
                id,
                GetApplicationEventTarget(),
                0,
                out _hotKeyRef);

            // Success needs both a zero status and a non-null hotkey reference.
            return status == 0 && _hotKeyRef != IntPtr.Zero;
        }
    }

    public void Unregister()
    {
        lock (_gate)
        {
            UnregisterCore();
            _onPressed = null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        lock (_gate)
        {
            UnregisterCore();
            _onPressed = null;

            if (_handlerRef != IntPtr.Zero)
            {
                _ = RemoveEventHandler(_handlerRef);
                _handlerRef = IntPtr.Zero;
                _handlerInstalled = false;
            }
        }
    }

    /// <summary>
    /// The handler is installed only once. A failed install leaves _handlerInstalled false, so the
    /// next registration tries again.
    /// </summary>
    private bool EnsureHandlerInstalled()
    {
        if (_handlerInstalled)
            return true;

        var spec = new EventTypeSpec
        {
            EventClass = EventClassKeyboard,
            EventKind = EventHotKeyPressed,
        };

        var status = InstallEventHandler(
            GetApplicationEventTarget(),
            _handler,
            1,
            ref spec,
            IntPtr.Zero,
            out _handlerRef);

        _handlerInstalled = status == 0 && _handlerRef != IntPtr.Zero;
        return _handlerInstalled;
    }

    private void UnregisterCore()
    {
        if (_hotKeyRef != IntPtr.Zero)
        {
            _ = UnregisterEventHotKey(_hotKeyRef);
            _hotKeyRef = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Reads the callback under the lock, then posts it to the UI thread so user code never runs
    /// inside the Carbon event dispatch. Returning 0 (noErr) reports the event as handled, and
    /// nextHandler is not called.
    /// </summary>
    private int HandleHotKey(IntPtr nextHandler, IntPtr theEvent, IntPtr userData)
    {
        Action? callback;
        lock (_gate)
        {
            callback = _onPressed;
        }

        if (callback is not null)
        {
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    callback();
                }
                catch
                {
                    // Keep the app running if a hotkey action fails.
                }
            });
        }

        return 0;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EventHandlerProc(IntPtr nextHandler, IntPtr theEvent, IntPtr userData);

    [StructLayout(LayoutKind.Sequential)]
    private struct EventHotKeyId
    {
        public uint Signature;
        public uint Id;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EventTypeSpec
    {
        public uint EventClass;
        public uint EventKind;
    }

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    private static extern IntPtr GetApplicationEventTarget();

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    private static extern int InstallEventHandler(
        IntPtr target,
        EventHandlerProc handlerProc,
        uint numTypes,
        ref EventTypeSpec typeList,
        IntPtr userData,
        out IntPtr handlerRef);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    private static extern int RemoveEventHandler(IntPtr handlerRef);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    private static extern int RegisterEventHotKey(
        uint keyCode,
        uint modifiers,
        EventHotKeyId hotKeyId,
        IntPtr target,
        uint options,
        out IntPtr hotKeyRef);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    private static extern int UnregisterEventHotKey(IntPtr hotKeyRef);
}
