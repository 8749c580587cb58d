using System;
using System.Runtime.InteropServices;

namespace hc_appCtrl2;

public static class WinAPI
{
    public const int SW_HIDE = 0;
    public const int SW_SHOW = 5;

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy,
        uint uFlags);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
}

/// <summary>
/// Sequential layout keeps the four ints in the Win32 RECT order that GetWindowRect fills; the
/// width is Right minus Left.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int Left, Top, Right, Bottom;

    /// <summary>The window's rectangle; null when it is no window.</summary>
    public static RECT? GetWindowSize(IntPtr hWnd) => WinAPI.GetWindowRect(hWnd, out var rect) ? rect : null;
}

/// <summary>The size of the primary screen in pixels.</summary>
public static class SystemParameters
{
    /// <summary>
    /// Index 0 is SM_CXSCREEN and 1 is SM_CYSCREEN; both are read anew on each access.
    /// </summary>
    public static int ScreenWidth => WinAPI.GetSystemMetrics(0);
    public static int ScreenHeight => WinAPI.GetSystemMetrics(1);
}
