using System.Drawing.Imaging;

namespace WelsaRix.Core;

/// <summary>
/// Compatibility capture through Graphics.CopyFromScreen.
/// </summary>
public sealed class GdiCaptureBackend : ICaptureBackend
{
    private Rectangle _area;

    public string Name => "Compatibility GDI";
    public Size FrameSize => _area.Size;

    public void Initialize(Rectangle captureArea) => _area = captureArea;

    public Bitmap CaptureFrame(bool includeCursor)
    {
        var bitmap = new Bitmap(_area.Width, _area.Height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bitmap);
        g.CopyFromScreen(_area.Location, Point.Empty, _area.Size);
        if (includeCursor) CursorPainter.Draw(g, _area);
        return bitmap;
    }

    public void Dispose()
    {
    }
}
