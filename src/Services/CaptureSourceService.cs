/*
 * Builds the list of sources a user can capture. GetMonitors starts with one entry covering the
 * whole virtual desktop, then adds one entry per screen with its bounds and monitor handle.
 * GetWindows walks the top-level windows through a user32 callback and keeps only those that can
 * be captured. Each call builds a fresh list, and the two methods share no state.
 */
using System.Runtime.InteropServices;
using System.Text;
using WelsaRix.Core;
using WelsaRix.Models;

namespace WelsaRix.Services;

/// <summary>
/// Lists what can be captured: the whole desktop, each monitor, and the top-level windows of other
/// processes.
/// </summary>
public sealed class CaptureSourceService
{
    /// <summary>
    /// Makes MonitorFromPoint return the nearest monitor instead of no handle when the point lies
    /// on no screen.
    /// </summary>
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLengthW(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(nint hwnd, StringBuilder text, int maxCount);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(Point pt, uint flags);

    public IReadOnlyList<CaptureSourceInfo> GetMonitors()
    {
        // The virtual desktop always comes first, so index 0 of the result is never a single
        // monitor.
        var list = new List<CaptureSourceInfo>
        {
            new() { Mode = CaptureMode.VirtualDesktop, Bounds = SystemInformation.VirtualScreen, DisplayName = "Virtual Desktop" }
        };
        var screens = Screen.AllScreens;
        for (var i = 0; i < screens.Length; i++)
        {
            var b = screens[i].Bounds;
            // The handle is looked up at the centre of the screen's bounds, so a 1920×1080 screen
            // at (0,0) is found at (960, 540).
            list.Add(new CaptureSourceInfo
            {
                Mode = CaptureMode.Monitor,
                Bounds = b,
                DisplayName = $"Monitor {i + 1}: {b.Width}×{b.Height}{(screens[i].Primary ? " (primary)" : "")}",
                NativeHandle = GetMonitorHandle(new Point(b.Left + b.Width / 2, b.Top + b.Height / 2))
            });
        }
        return list;
    }

    /// <summary>
    /// Visible, titled, not minimised top-level windows of other processes, top-most first.
    /// </summary>
    public IReadOnlyList<CaptureSourceInfo> GetWindows()
    {
        var list = new List<CaptureSourceInfo>();
        var ownPid = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
        EnumWindows((hwnd, _) =>
        {
            // Returning true keeps the enumeration going, so a rejected window is skipped without
            // ending the walk.
            if (!IsWindowVisible(hwnd) || IsIconic(hwnd)) return true;
            var length = GetWindowTextLengthW(hwnd);
            if (length <= 0) return true;
            GetWindowThreadProcessId(hwnd, out var pid);
            var bounds = CaptureNativeMethods.GetWindowBounds(hwnd);
            // Windows of this process are dropped, and so are windows whose bounds have no width
            // or height.
            if (pid == ownPid || bounds.Width <= 0 || bounds.Height <= 0) return true;
            // The extra slot leaves room for the terminating null, which GetWindowTextW counts
            // within maxCount.
            var title = new StringBuilder(length + 1);
            GetWindowTextW(hwnd, title, title.Capacity);
            list.Add(new CaptureSourceInfo
            {
                Mode = CaptureMode.Window,
                Bounds = bounds,
                DisplayName = $"{title} ({bounds.Width}×{bounds.Height})",
                NativeHandle = hwnd
            });
            return true;
        }, 0);
        return list;
    }

    private static long GetMonitorHandle(Point center)
    {
        // If the entry point is missing, the result is 0 and the monitor stays listed with a zero
        // handle.
        try { return MonitorFromPoint(center, MONITOR_DEFAULTTONEAREST); }
        catch (EntryPointNotFoundException) { return 0; }
    }
}
