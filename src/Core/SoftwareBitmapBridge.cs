/*
 * Copies the SoftwareBitmap's pixels into a managed array, then row by row into a locked 32-bit
 * ARGB Bitmap.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;

namespace WelsaRix.Core;

/// <summary>
/// Turns a BGRA8 SoftwareBitmap from Windows Graphics Capture into a GDI+ Bitmap.
/// </summary>
public static class SoftwareBitmapBridge
{
    public static Bitmap ToBitmap(SoftwareBitmap source)
    {
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        // checked makes an overflowing size throw; the buffer holds tightly packed rows of 4 bytes
        // per pixel.
        var pixels = new byte[checked(width * height * 4)];
        source.CopyToBuffer(pixels.AsBuffer());
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            // The copy goes row by row because the GDI+ stride can differ from width × 4.
            for (var y = 0; y < height; y++)
                Marshal.Copy(pixels, y * width * 4, IntPtr.Add(data.Scan0, y * data.Stride), width * 4);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }
}
