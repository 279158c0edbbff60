/*
 * Declares the Win32 calls used to read and draw the mouse cursor, register a global hotkey, set
 * DPI awareness, free GDI objects and trim the working set; the structs use sequential layout to
 * match the native ones.
 */
using System;
using System.Runtime.InteropServices;

namespace SyroVia
{
    // Windows API の呼び出し
    internal static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int x, y; }
        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO { public int cbSize, flags; public IntPtr hCursor; public POINT pt; }
        [StructLayout(LayoutKind.Sequential)]
        public struct ICONINFO { public bool fIcon; public int xHot, yHot; public IntPtr hbmMask, hbmColor; }

        [DllImport("user32.dll")] public static extern bool GetCursorInfo(ref CURSORINFO ci);
        /// <summary>
        /// The bitmaps returned in ICONINFO belong to the caller and are freed with DeleteObject.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool GetIconInfo(IntPtr icon, out ICONINFO ii);
        [DllImport("user32.dll")] public static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr icon, int cx, int cy, int step, IntPtr brush, int flags);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
        [DllImport("kernel32.dll")] public static extern bool SetProcessWorkingSetSize(IntPtr proc, IntPtr min, IntPtr max);
    }
}
