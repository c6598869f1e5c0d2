/*
 * Runs RecorderEngine directly, and through the main window's screenshot button and hotkey. The
 * finished AVI is checked against the recording's elapsed time and size, and the pause gap is
 * checked too. The tests also cover the free-disk limit before and during a recording and the
 * capture backend's fallback.
 */
using WelsaRix.Core;
using WelsaRix.Models;
using Xunit;
using static WelsaRix.Tests.TestSupport;

namespace WelsaRix.Tests;

public class RecorderEngineTests
{
    /// <summary>
    /// Windows' message number for a registered hotkey; SendHotkey passes the hotkey id in wParam.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;

    [Fact]
    public async Task DesktopRecordingGivesAnAviAsLongAsTheRecording()
    {
        var settings = RegionSettings(NewFolder());
        (settings.CaptureMode, settings.FramesPerSecond) = (CaptureMode.VirtualDesktop, 60);
        using var engine = new RecorderEngine();
        engine.Start(settings);
        // While recording, frames go to a file with a .partial suffix. After the stop, CurrentFile
        // names the finished .avi and no .partial file is left.
        Assert.EndsWith(".avi.partial", engine.CurrentFile);
        Thread.Sleep(1000);
        // A full-screen capture here takes several frame slots: stopping during one leaves every
        // slot after its start to be filled with the last frame.
        var captured = engine.CapturedFrames;
        Assert.True(WaitFor(() => engine.CapturedFrames > captured));
        Thread.Sleep(100);
        await engine.StopAsync("test");

        Assert.True(engine.LastFinalizeSucceeded, engine.LastFinalizeMessage);
        Assert.Equal(RecorderState.Idle, engine.State);
        Assert.Empty(Directory.GetFiles(settings.OutputDirectory, "*.partial"));
        using var avi = MjpegAviReader.Open(engine.CurrentFile);
        var screen = SystemInformation.VirtualScreen.Size;
        Assert.Equal((screen.Width, screen.Height, 60), (avi.Width, avi.Height, avi.FramesPerSecond));
        // The frame count follows elapsed time at 60 per second, so an elapsed time of 1.2 s
        // allows 71 to 73 frames.
        Assert.InRange(avi.FrameCount, engine.Elapsed.TotalSeconds * 60 - 1, engine.Elapsed.TotalSeconds * 60 + 1);
        using var last = avi.ReadBitmap(avi.FrameCount - 1);
        Assert.Equal(screen, last.Size);
    }

    [Fact]
    public async Task PauseLeavesThePausedTimeOut()
    {
        var settings = RegionSettings(NewFolder());
        using var engine = new RecorderEngine();
        engine.Start(settings);
        Thread.Sleep(600);
        engine.Pause();
        // The 1.2 s spent paused must not count. About 1.2 s of recording around it gives Elapsed
        // 1.1–1.6 s and, at 10 fps, 10 to 16 frames.
        Thread.Sleep(1200);
        Assert.Equal(RecorderState.Paused, engine.State);
        engine.Resume();
        Thread.Sleep(600);
        await engine.StopAsync("test");

        Assert.InRange(engine.Elapsed.TotalSeconds, 1.1, 1.6);
        using var avi = MjpegAviReader.Open(engine.CurrentFile);
        Assert.InRange(avi.FrameCount, 10, 16);
    }

    [Fact]
    public async Task LowDiskSpaceDuringRecordingRequestsAutoStop()
    {
        var settings = RegionSettings(NewFolder());
        using var engine = new RecorderEngine();
        using var requested = new ManualResetEventSlim();
        engine.AutoStopRequested += (_, _) => requested.Set();
        engine.Start(settings);
        // The limit is raised after Start, on the same settings object. The engine picks up the
        // change while recording and raises AutoStopRequested with a free-disk reason, and the
        // test then stops with that reason.
        settings.MinimumFreeDiskMb = int.MaxValue;
        Assert.True(requested.Wait(5000));
        Assert.Contains("free disk space", engine.LastStopReason);
        await engine.StopAsync(engine.LastStopReason);
        Assert.True(engine.LastFinalizeSucceeded, engine.LastFinalizeMessage);
    }

    [Fact]
    public void StartRefusesWhenFreeSpaceIsBelowTheMinimum()
    {
        var settings = RegionSettings(NewFolder());
        settings.MinimumFreeDiskMb = int.MaxValue;
        using var engine = new RecorderEngine();
        var error = Assert.Throws<InvalidOperationException>(() => engine.Start(settings));
        Assert.Contains("free", error.Message);
        Assert.Equal(RecorderState.Idle, engine.State);
        // A refused start leaves the engine idle and writes nothing to the folder.
        Assert.Empty(Directory.GetFiles(settings.OutputDirectory));
    }

    [Fact]
    public void AutoFallsBackFromBitBltToGdiAndCountsIt()
    {
        var settings = RegionSettings(NewFolder());
        using var backend = CaptureBackendFactory.Create(settings);
        backend.Initialize(RecorderEngine.ResolveCaptureArea(settings));
        // The native BitBlt path fails on this host, so the Auto backend switches to GDI once. It
        // counts one fallback and still returns a frame the size of the 160×120 region.
        using var frame = backend.CaptureFrame(true);

        Assert.Equal("Auto → Compatibility GDI", backend.Name);
        var diagnostics = Assert.IsAssignableFrom<ICaptureBackendDiagnostics>(backend);
        Assert.Equal(1, diagnostics.FallbackCount);
        Assert.StartsWith("Native BitBlt:", diagnostics.LastFallbackReason);
        Assert.Equal(new Size(160, 120), frame.Size);
    }

    [Fact]
    public void ScreenshotButtonWritesAPngOfTheArea()
    {
        var settings = RegionSettings(NewFolder());
        WithMainForm(settings, form =>
        {
            Field<Button>(form, "btnScreenshot").PerformClick();
            var png = Assert.Single(Directory.GetFiles(settings.OutputDirectory, "MTSHOT_*.png"));
            using var image = Image.FromFile(png);
            Assert.Equal(new Size(160, 120), image.Size);
            Assert.Equal("Saved: " + Path.GetFileName(png), Field<Label>(form, "lblStatus").Text);
        });
    }

    [Fact]
    public void RecordHotkeyStartsAndStopsARecording()
    {
        var settings = RegionSettings(NewFolder());
        WithMainForm(settings, form =>
        {
            var recorder = Field<RecorderEngine>(form, "_recorder");
            // The same hotkey id toggles. The first press starts recording at once, and the second
            // stops it once at least three frames are in.
            SendHotkey(form, 0x4D54);
            Assert.Equal(RecorderState.Recording, recorder.State);
            Assert.True(WaitFor(() => recorder.CapturedFrames >= 3));
            SendHotkey(form, 0x4D54);
            Assert.True(WaitFor(() => recorder.State == RecorderState.Idle && recorder.LastFinalizeSucceeded));
            Assert.Single(Directory.GetFiles(settings.OutputDirectory, "MTREC_*.avi"));
        });
    }

    private static void SendHotkey(MainForm form, int id)
    {
        var message = Message.Create(form.Handle, WM_HOTKEY, (IntPtr)id, IntPtr.Zero);
        // WndProc is called directly through reflection, so the message skips the message queue
        // and is handled synchronously.
        Invoke(form, "WndProc", message);
    }
}
