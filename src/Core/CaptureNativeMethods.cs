/*
 * Declares the user32 and gdi32 entry points, flags and structs that the CPU capture engines call,
 * plus a helper that turns a window's screen rectangle into a Rectangle.
 */
using System.Runtime.InteropServices;

namespace WelsaRix.Core;

/// <summary>
/// The user32 and gdi32 calls the CPU capture backends make.
/// </summary>
internal static class CaptureNativeMethods
{
    /// <summary>
    /// SRCCOPY copies the source pixels unchanged; CAPTUREBLT is ORed with it to take in layered
    /// windows.
    /// </summary>
    public const int SRCCOPY = 0x00CC0020;
    public const int CAPTUREBLT = 0x40000000;
    /// <summary>
    /// PrintWindow flag that asks for the window's full rendered content.
    /// </summary>
    public const uint PW_RENDERFULLCONTENT = 2;

    /// <summary>
    /// Win32 RECT holds edges, not a size, which is why GetWindowBounds builds its result with
    /// Rectangle.FromLTRB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Fields follow the Win32 order, and sequential layout keeps them there; fields left at zero
    /// mean uncompressed RGB with no palette.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] public static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);
    [DllImport("user32.dll")] public static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] public static extern int ReleaseDC(nint hwnd, nint hdc);
    [DllImport("gdi32.dll")] public static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(nint hdc);
    /// <summary>
    /// A usage of 0 asks for RGB colours; bits receives a pointer to the pixel memory that GDI
    /// owns.
    /// </summary>
    [DllImport("gdi32.dll")] public static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] public static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] public static extern bool BitBlt(nint dest, int x, int y, int width, int height, nint source, int sx, int sy, int rop);

    /// <summary>
    /// The window's rectangle on screen, or empty when it has none.
    /// </summary>
    public static Rectangle GetWindowBounds(nint hwnd) =>
        hwnd != 0 && GetWindowRect(hwnd, out var r) ? Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom) : Rectangle.Empty;
}
