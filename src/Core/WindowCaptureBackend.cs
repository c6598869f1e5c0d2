/*
 * Copies one window each frame with PrintWindow into a bitmap of the size fixed at Initialize,
 * copies from the screen when PrintWindow fails, and can paint the cursor on top.
 */
using System.Drawing.Imaging;
using static WelsaRix.Core.CaptureNativeMethods;

namespace WelsaRix.Core;

/// <summary>
/// Captures one window with PrintWindow; where PrintWindow fails, the window's rectangle is copied
/// from the screen instead and the fallback is counted.
/// </summary>
public sealed class WindowCaptureBackend : ICaptureBackend, ICaptureBackendDiagnostics
{
    private readonly nint _window;
    private Rectangle _fallbackArea;

    public WindowCaptureBackend(nint window) => _window = window;

    public string Name => "Native Window / PrintWindow";
    public Size FrameSize { get; private set; }
    public int FallbackCount { get; private set; }
    public string LastFallbackReason { get; private set; } = "";

    public void Initialize(Rectangle captureArea)
    {
        _fallbackArea = captureArea;
        // The size is fixed here, so later frames keep it even after the window resizes.
        FrameSize = CurrentBounds().Size;
    }

    public Bitmap CaptureFrame(bool includeCursor)
    {
        var bounds = CurrentBounds();
        // The bitmap always has FrameSize; the live bounds only place the screen copy and the
        // cursor.
        var bitmap = new Bitmap(FrameSize.Width, FrameSize.Height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bitmap);
        var hdc = g.GetHdc();
        bool printed;
        try { printed = PrintWindow(_window, hdc, PW_RENDERFULLCONTENT); }
        finally { g.ReleaseHdc(hdc); }
        if (!printed)
        {
            // Copies FrameSize pixels from the window's current top-left corner.
            g.CopyFromScreen(bounds.Location, Point.Empty, FrameSize);
            FallbackCount++;
            LastFallbackReason = "PrintWindow failed; the window's screen rectangle was copied.";
        }
        if (includeCursor) CursorPainter.Draw(g, bounds);
        return bitmap;
    }

    private Rectangle CurrentBounds()
    {
        var bounds = GetWindowBounds(_window);
        // When the window's bounds are empty, the area given to Initialize is used.
        return bounds.Width > 0 && bounds.Height > 0 ? bounds : _fallbackArea;
    }

    public void Dispose()
    {
    }
}
