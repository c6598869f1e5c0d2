/*
 * Registers F12 and F11 as system-wide hotkeys with no modifier keys, tied to one window handle,
 * and unregisters them on disposal. The window behind that handle receives the hotkey messages
 * carrying the ids below.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WelsaRix.Services;

public sealed class GlobalHotkeyService : IDisposable
{
    public const int RecordToggleId = 0x4D54; // MT
    public const int ScreenshotId = 0x4D55;   // MU

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private readonly IntPtr _windowHandle;
    private readonly HashSet<int> _registered = new();

    public GlobalHotkeyService(IntPtr windowHandle)
    {
        _windowHandle = windowHandle;
    }

    public bool RegisterDefaults()
    {
        // Both registrations run even if the first fails, so one key can still work when the other
        // is taken.
        var okRecord = Register(RecordToggleId, Keys.F12);
        var okShot = Register(ScreenshotId, Keys.F11);
        return okRecord && okShot;
    }

    private bool Register(int id, Keys key)
    {
        // Only successful registrations are recorded, so Dispose never releases a key this
        // instance failed to claim.
        if (!RegisterHotKey(_windowHandle, id, 0, (uint)key)) return false;
        _registered.Add(id);
        return true;
    }

    public void Dispose()
    {
        foreach (var id in _registered) UnregisterHotKey(_windowHandle, id);
        // Clearing the set turns a second Dispose call into a no-op.
        _registered.Clear();
    }
}
