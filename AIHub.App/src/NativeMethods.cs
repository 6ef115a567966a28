/*
 * The Win32 calls the window, the hotkey and the browser tiling make, with the constants they pass.
 */
using System.Runtime.InteropServices;

namespace AIHub.App;

/// <summary>
/// Holds the user32.dll imports and the Win32 constants passed to them; nothing here keeps state,
/// so every caller owns the handles it passes in.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// These are the standard Win32 values for SW_RESTORE, GW_OWNER, MONITOR_DEFAULTTONEAREST,
    /// SWP_NOZORDER and SWP_NOACTIVATE.
    /// </summary>
    public const int SwRestore = 9;
    public const uint GwOwner = 4;
    public const uint MonitorDefaultToNearest = 2;
    /// <summary>
    /// SetWindowPos flags are combined with bitwise OR; with SwpNoZOrder the "after" handle is
    /// ignored, and SwpNoActivate leaves focus where it is.
    /// </summary>
    public const uint SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;

    /// <summary>
    /// EnumWindows calls this once per top-level window; returning false stops the walk early.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    /// <summary>
    /// Sequential layout keeps the Win32 RECT field order. Right and Bottom are edges, not sizes,
    /// so width is Right - Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// Size must hold the struct's byte size before GetMonitorInfo is called, or the call fails.
    /// Work is the monitor area without the taskbar.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MonitorInfo
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hwnd, int cmdShow);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SendMessage(nint hwnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// SetLastError lets a failed registration, such as a hotkey already taken, be read through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint hwnd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    /// <summary>
    /// 96 is the 100 % scale, so 144 means 150 %.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint hwnd, uint cmd);

    /// <summary>
    /// The result is the number of characters written, or 0 on failure; max is the buffer length.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint hwnd, [Out] char[] name, int max);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
}
