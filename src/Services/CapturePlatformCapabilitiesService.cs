using Windows.Graphics.Capture;

namespace WelsaRix.Services;

public sealed record CapturePlatformCapabilities(string Summary);

/// <summary>
/// Tells which capture paths this machine offers; the main window shows the summary beside the
/// source.
/// </summary>
public sealed class CapturePlatformCapabilitiesService
{
    public CapturePlatformCapabilities Detect()
    {
        bool wgc;
        try { wgc = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362) && GraphicsCaptureSession.IsSupported(); }
        catch { wgc = false; }
        var screens = Screen.AllScreens.Length;
        return new CapturePlatformCapabilities(
            $"WGC {(wgc ? "supported" : "not supported")} • GDI/BitBlt • {screens} screen(s)");
    }
}
