/*
 * Captures a rectangle of the screen with GDI. Initialize takes the screen DC and makes a memory
 * DC with a top-down 32-bit DIB section selected into it. Each CaptureFrame blits the area into
 * that DIB and copies it into a new Bitmap, adding the pointer when asked. The handles are shared
 * state, so Initialize must run before CaptureFrame, and Dispose frees them in reverse order.
 */
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using static WelsaRix.Core.CaptureNativeMethods;

namespace WelsaRix.Core;

/// <summary>
/// Native capture: BitBlt from the screen DC into one DIB section that every frame reuses.
/// </summary>
public sealed class BitBltCaptureBackend : ICaptureBackend
{
    private Rectangle _area;
    private nint _screenDc;
    private nint _memoryDc;
    private nint _dib;
    private nint _previous;
    private nint _bits;

    public string Name => "Native BitBlt";
    public Size FrameSize => _area.Size;

    public void Initialize(Rectangle captureArea)
    {
        _area = captureArea;
        _screenDc = GetDC(0);
        if (_screenDc == 0) throw new Win32Exception("GetDC failed for the screen.");
        _memoryDc = CreateCompatibleDC(_screenDc);
        var header = new BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = _area.Width,
            // A negative height makes the DIB top-down, the row order Bitmap uses.
            biHeight = -_area.Height,
            biPlanes = 1,
            biBitCount = 32
        };
        _dib = CreateDIBSection(_memoryDc, ref header, 0, out _bits, 0, 0);
        if (_memoryDc == 0 || _dib == 0 || _bits == 0) throw new Win32Exception("Could not create the BitBlt capture surface.");
        // The bitmap the memory DC held before is kept so that Dispose can select it back before
        // deleting the DC.
        _previous = SelectObject(_memoryDc, _dib);
    }

    public Bitmap CaptureFrame(bool includeCursor)
    {
        // The area's screen origin lands at (0,0) in the DIB, and CAPTUREBLT also takes in layered
        // windows above the area.
        if (!BitBlt(_memoryDc, 0, 0, _area.Width, _area.Height, _screenDc, _area.X, _area.Y, SRCCOPY | CAPTUREBLT))
            throw new Win32Exception("BitBlt from the screen failed.");
        var bitmap = new Bitmap(_area.Width, _area.Height, PixelFormat.Format32bppRgb);
        var data = bitmap.LockBits(new Rectangle(Point.Empty, _area.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            // A 32-bit DIB row is exactly Width*4 bytes (1920 pixels give 7680), but the Bitmap's
            // Stride may differ, so the copy goes one row at a time.
            var row = new byte[_area.Width * 4];
            for (var y = 0; y < _area.Height; y++)
            {
                Marshal.Copy(IntPtr.Add(_bits, y * row.Length), row, 0, row.Length);
                Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        if (includeCursor)
        {
            using var g = Graphics.FromImage(bitmap);
            CursorPainter.Draw(g, _area);
        }
        return bitmap;
    }

    public void Dispose()
    {
        // Each handle is zeroed once released, so a second Dispose does not free it again.
        if (_memoryDc != 0)
        {
            if (_previous != 0) SelectObject(_memoryDc, _previous);
            DeleteDC(_memoryDc);
            _memoryDc = 0;
        }
        if (_dib != 0) { DeleteObject(_dib); _dib = 0; }
        if (_screenDc != 0) { ReleaseDC(0, _screenDc); _screenDc = 0; }
    }
}
