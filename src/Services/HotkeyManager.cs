/*
 * Registers one system-wide hotkey and runs a callback when Windows reports it. The constructor
 * creates a message-only window whose Hook receives WM_HOTKEY. Register binds the keys to that
 * window, replacing any earlier binding. Dispose releases the hotkey and the window.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Lupa.Services;

public sealed class HotkeyManager : IDisposable
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    private const uint ModNoRepeat = 0x4000;
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Every registration uses this one id, so each instance holds at most one hotkey.
    /// </summary>
    private const int HotkeyId = 0x4C55;

    private readonly HwndSource _source;
    private Action? _callback;
    private bool _isRegistered;

    public HotkeyManager()
    {
        var parameters = new HwndSourceParameters("LupaHotkey")
        {
            ParentWindow = new IntPtr(-3), // HWND_MESSAGE
            Width = 0,
            Height = 0,
            WindowStyle = 0
        };
        _source = new HwndSource(parameters);
        _source.AddHook(Hook);
    }

    public bool Register(uint modifiers, uint virtualKey, Action callback)
    {
        if (_isRegistered)
            UnregisterHotKey(_source.Handle, HotkeyId);

        _callback = callback;
        // ModNoRepeat is always added, so holding the keys fires the callback once. Returns false
        // when registration fails, for example when another program already holds the combination.
        _isRegistered = RegisterHotKey(_source.Handle, HotkeyId, modifiers | ModNoRepeat, virtualKey);
        return _isRegistered;
    }

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            _callback?.Invoke();
            // Marking the message handled stops it from reaching later hooks.
            handled = true;
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_isRegistered)
            UnregisterHotKey(_source.Handle, HotkeyId);

        _source.Dispose();
    }
}
