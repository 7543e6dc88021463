/*
 * Declares INativeNavigationSource, a disposable reader tied to one process that reports a
 * CubeArrowState and an optional error, and may yield a position. Also declares NativeApi, user32
 * bindings for global hotkeys, window extended styles, messages, cursor position and key state,
 * plus the Win32 constants they take.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace AionDropTracker.Services;

interface INativeNavigationSource : IDisposable
{
    int ProcessId { get; }
    CubeArrowState Status { get; }
    string? Error { get; }

    CubeNativePosition.Position? TryRead(double? nearX, double? nearY,
        CubeNativePosition.NetworkFix? fix, CubeNativePosition.Identity? identity);
}

public static class NativeApi
{
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(nint hWnd, int id, int modifiers, int key);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] public static extern int GetWindowLong(nint hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] public static extern int SetWindowLong(nint hWnd, int index, int value);

    [DllImport("user32.dll", EntryPoint = "SendMessageW")] public static extern nint SendMessage(nint hWnd, int message, nint wParam, nint lParam);
    [DllImport("user32.dll")] internal static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int virtualKey);
    internal struct POINT { public int X, Y; }

    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TOOLWINDOW = 0x80;
    /// <summary>
    /// OR these into the GWL_EXSTYLE value: tool window keeps a window off the taskbar, no-activate
    /// stops clicks from taking focus, and transparent plus layered lets mouse input fall through.
    /// </summary>
    public const int WS_EX_NOACTIVATE = 0x08000000;
    public const int WS_EX_TRANSPARENT = 0x20;
    public const int WS_EX_LAYERED = 0x80000;
    public const int MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4;
    public const int WM_HOTKEY = 0x312;
    public const int WM_NCHITTEST = 0x84;
    /// <summary>
    /// Returning HTTRANSPARENT for WM_NCHITTEST passes the mouse to the window below; HTCLIENT
    /// keeps it.
    /// </summary>
    public const int HTCLIENT = 1, HTTRANSPARENT = -1;
}
