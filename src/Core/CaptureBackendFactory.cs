/*
 * Maps the settings to a capture engine. A Windows Graphics Capture preference always gets that
 * engine alone. Window capture otherwise uses the window engine, behind Windows Graphics Capture
 * under Auto. Other modes get the chosen GDI engine or an Auto chain tried in order.
 */
using WelsaRix.Models;

namespace WelsaRix.Core;

/// <summary>
/// Picks the capture engine for the settings, as the main window's source line names it.
/// </summary>
public static class CaptureBackendFactory
{
    public static ICaptureBackend Create(RecorderSettings settings)
    {
        // Only the handle that matches the capture mode is passed on; the other stays 0.
        var window = settings.CaptureMode == CaptureMode.Window ? (nint)settings.CaptureWindowHandle : 0;
        var monitor = settings.CaptureMode == CaptureMode.Monitor ? (nint)settings.CaptureMonitorHandle : 0;
        if (settings.CaptureBackendPreference == CaptureBackendPreference.WindowsGraphicsCapture)
            return new WindowsGraphicsCaptureBackend(window, monitor);
        if (settings.CaptureMode == CaptureMode.Window)
        {
            return settings.CaptureBackendPreference == CaptureBackendPreference.Auto
                ? new AutoCaptureBackend(() => new WindowsGraphicsCaptureBackend(window, monitor), () => new WindowCaptureBackend(window))
                : new WindowCaptureBackend(window);
        }
        return settings.CaptureBackendPreference switch
        {
            CaptureBackendPreference.NativeBitBlt => new BitBltCaptureBackend(),
            CaptureBackendPreference.CompatibilityGdi => new GdiCaptureBackend(),
            _ when settings.CaptureMode == CaptureMode.Monitor =>
                new AutoCaptureBackend(() => new WindowsGraphicsCaptureBackend(window, monitor), () => new BitBltCaptureBackend(), () => new GdiCaptureBackend()),
            _ => new AutoCaptureBackend(() => new BitBltCaptureBackend(), () => new GdiCaptureBackend())
        };
    }
}
