/*
 * Registers one system-wide hotkey with Win32 and runs a callback on the Avalonia UI thread when
 * it fires. A dedicated background STA thread owns a message-only window and runs its message
 * loop. RegisterHotKey and UnregisterHotKey are handed to that thread by posting a private
 * message, and the caller waits on _gate as a monitor until the call has run. _gate also guards
 * the callback, the pending call and its result. The thread starts on the first TryRegister, and
 * Dispose unregisters, posts a quit message and joins the thread.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace TeldaNor.Desktop.Lifecycle.Hotkeys;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsGlobalHotkeyService : IGlobalHotkeyService
{
    private const int WmHotkey = 0x0312;
    private const int HotkeyId = 0x4547;
    /// <summary>
    /// This value sits in the WM_APP range and asks the window thread to run the pending call.
    /// </summary>
    private const int WmAppCall = 0x8001;
    /// <summary>
    /// Posted to end the message loop; the thread then destroys the window in its finally block.
    /// </summary>
    private const int WmAppQuit = 0x8002;

    private readonly object _gate = new();

    private Thread? _thread;
    private IntPtr _hwnd;
    private uint _threadId;
    private Action? _onPressed;
    /// <summary>
    /// The window thread clears this field once _windowCallResult is stored, and that cleared state
    /// is what OnWindowThread waits for.
    /// </summary>
    private Func<bool>? _windowCall;
    private bool _windowCallResult;
    private bool _registered;
    private bool _disposed;

    public bool IsSupported => OperatingSystem.IsWindows();

    public bool TryRegister(HotkeyBinding binding, Action onPressed)
    {
        if (!IsSupported || _disposed)
            return false;

        if (!HotkeyVirtualKeys.TryGetVirtualKey(binding.Key, out var virtualKey))
            return false;

        var modifiers = HotkeyVirtualKeys.ToWindowsModifiers(binding.Modifiers);

        // Starts the window thread on first use and throws if its window cannot be created in
        // time.
        EnsureThread();

        lock (_gate)
        {
            _onPressed = onPressed;

            // _hwnd is reset to zero when the thread's loop ends, so a finished thread makes
            // registration fail here.
            if (_hwnd == IntPtr.Zero)
                return false;

            // The previous combination is removed first under the same id, so only the newest
            // binding stays live.
            if (_registered)
            {
                _ = OnWindowThread(() => UnregisterHotKey(_hwnd, HotkeyId));
                _registered = false;
            }

            // RegisterHotKey runs on the window thread, since the OS takes it for a window only
            // from the thread that created it; it fails when another application already owns the
            // combination.
            if (!OnWindowThread(() => RegisterHotKey(_hwnd, HotkeyId, modifiers, virtualKey)))
                return false;

            _registered = true;
            return true;
        }
    }

    public void Unregister()
    {
        lock (_gate)
        {
            if (_hwnd != IntPtr.Zero && _registered)
            {
                _ = OnWindowThread(() => UnregisterHotKey(_hwnd, HotkeyId));
                _registered = false;
            }

            _onPressed = null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        Unregister();

        if (_threadId != 0)
        {
            // The loop exits on WmAppQuit. The join waits at most two seconds, after which the
            // thread is dropped; as a background thread it does not keep the process alive.
            _ = PostThreadMessage(_threadId, WmAppQuit, IntPtr.Zero, IntPtr.Zero);
            _thread?.Join(TimeSpan.FromSeconds(2));
        }

        _thread = null;
        _hwnd = IntPtr.Zero;
        _threadId = 0;
    }

    private void EnsureThread()
    {
        lock (_gate)
        {
            if (_thread is { IsAlive: true })
                return;

            // The caller blocks on this event until the thread has either created its window or
            // failed, so _hwnd and startError are set before they are read.
            using var ready = new ManualResetEventSlim(false);
            Exception? startError = null;

            _thread = new Thread(() =>
            {
                try
                {
                    _threadId = GetCurrentThreadId();
                    _hwnd = CreateMessageWindow();

                    if (_hwnd == IntPtr.Zero)
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateWindowEx failed");

                    ready.Set();

                    // GetMessage returns 0 on WM_QUIT and -1 on error, and either one ends the
                    // loop. With a null window filter, the loop also receives messages posted to
                    // the thread, which is how WmAppCall and WmAppQuit arrive.
                    while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
                    {
                        // wParam carries the id passed to RegisterHotKey, so only this service's
                        // hotkey triggers the callback.
                        if (msg.message == WmHotkey && msg.wParam == HotkeyId)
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
                        }
                        else if (msg.message == WmAppCall)
                        {
                            // Runs the pending call under _gate, stores the result, clears the
                            // call and pulses to wake the caller blocked in Monitor.Wait.
                            lock (_gate)
                            {
                                _windowCallResult = _windowCall?.Invoke() ?? false;
                                _windowCall = null;
                                Monitor.PulseAll(_gate);
                            }
                        }
                        else if (msg.message == WmAppQuit)
                        {
                            break;
                        }
                        else
                        {
                            _ = TranslateMessage(ref msg);
                            _ = DispatchMessage(ref msg);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures during start or inside the loop are recorded, and ready is set so a
                    // waiting EnsureThread returns at once instead of waiting out the timeout.
                    startError = ex;
                    ready.Set();
                }
                finally
                {
                    if (_hwnd != IntPtr.Zero)
                    {
                        _ = DestroyWindow(_hwnd);
                        _hwnd = IntPtr.Zero;
                    }
                }
            })
            {
                IsBackground = true,
                Name = "TeldaNor.GlobalHotkeys",
            };

            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();

            // If five seconds pass without a signal, the zero _hwnd check below treats the start
            // as failed.
            ready.Wait(TimeSpan.FromSeconds(5));

            if (startError is not null || _hwnd == IntPtr.Zero)
                throw startError ?? new InvalidOperationException("Global hotkey window failed to start.");
        }
    }

    /// <summary>
    /// Runs a call on the window thread and returns its result. The caller holds _gate; waiting
    /// releases it, so the window thread can take it to run the call.
    /// </summary>
    private bool OnWindowThread(Func<bool> call)
    {
        _windowCall = call;
        // A failed post withdraws the call, so the window thread will not run it later.
        if (!PostThreadMessage(_threadId, WmAppCall, IntPtr.Zero, IntPtr.Zero))
        {
            _windowCall = null;
            return false;
        }

        // Looping on _windowCall ignores wakeups that come before the call has run. A five-second
        // wait with no pulse abandons the call and reports failure.
        while (_windowCall is not null)
        {
            if (!Monitor.Wait(_gate, TimeSpan.FromSeconds(5)))
            {
                _windowCall = null;
                return false;
            }
        }

        return _windowCallResult;
    }

    private static IntPtr CreateMessageWindow()
    {
        const string className = "STATIC";
        // -3 is HWND_MESSAGE, which makes a hidden, message-only window. Using the predefined
        // STATIC class means no window class has to be registered.
        const int messageOnly = -3;

        return CreateWindowEx(
            0,
            className,
            "TeldaNorHotkey",
            0,
            0,
            0,
            0,
            0,
            messageOnly,
            IntPtr.Zero,
            GetModuleHandle(null),
            IntPtr.Zero);
    }

    /// <summary>
    /// Mirrors the Win32 MSG layout, with its POINT split into two ints; the field order must match
    /// for GetMessage to fill it correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(
        int dwExStyle,
        string lpClassName,
        string lpWindowName,
        int dwStyle,
        int x,
        int y,
        int nWidth,
        int nHeight,
        IntPtr hWndParent,
        IntPtr hMenu,
        IntPtr hInstance,
        IntPtr lpParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out Msg lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref Msg lpMsg);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref Msg lpMsg);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostThreadMessage(uint idThread, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
}
