/*
 * Registers one system-wide hotkey on a WPF window's handle and calls the stored action when
 * WM_HOTKEY arrives with its id. The message hook is attached on the first TryRegister and stays
 * attached until Dispose; later calls unregister the previous key and reuse the same handle.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using AIHub.Core.Settings;

namespace AIHub.App;

/// <summary>アプリの外からも呼べるホットキー。WM_HOTKEY で受ける。</summary>
internal sealed class HotkeyService : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const int HotkeyId = 0xA1B;
    private const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, ModWin = 0x0008, ModNoRepeat = 0x4000;

    private HwndSource? _source;
    private nint _hwnd;
    private Action? _pressed;
    private bool _registered;

    public bool TryRegister(Window window, HotkeySetting key, Action onPressed)
    {
        Unregister();
        if (_source is null)
        {
            // Only the first call's window is used; later window arguments are ignored.
            _hwnd = new WindowInteropHelper(window).EnsureHandle();
            _source = HwndSource.FromHwnd(_hwnd);
            _source.AddHook(Hook);
        }
        // An unknown key name returns false after the old key was already unregistered, leaving no
        // hotkey active.
        if (!TryVirtualKey(key.Key, out var vk)) return false;
        // For example, Ctrl+Shift with no repeat gives 0x4000 | 0x0002 | 0x0004 = 0x4006.
        uint mods = ModNoRepeat | (key.Ctrl ? ModControl : 0) | (key.Alt ? ModAlt : 0)
                  | (key.Shift ? ModShift : 0) | (key.Win ? ModWin : 0);
        _pressed = onPressed;
        // False when the system refuses, for example when another program holds the same
        // combination.
        _registered = NativeMethods.RegisterHotKey(_hwnd, HotkeyId, mods, vk);
        return _registered;
    }

    public void Unregister()
    {
        if (!_registered) return;
        NativeMethods.UnregisterHotKey(_hwnd, HotkeyId);
        _registered = false;
    }

    public void Dispose()
    {
        Unregister();
        _source?.RemoveHook(Hook);
    }

    private static bool TryVirtualKey(string name, out uint vk)
    {
        vk = 0;
        // 数字だけ "0"-"9" は Key 列挙では D0-D9 と綴る。
        if (!Enum.TryParse<Key>(name.Length == 1 && char.IsDigit(name[0]) ? "D" + name : name, ignoreCase: true, out var key)) return false;
        vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        return vk != 0;
    }

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotkey && (int)wParam == HotkeyId)
        {
            handled = true;
            _pressed?.Invoke();
        }
        // Returns 0 either way, and other messages are left unhandled.
        return 0;
    }
}
