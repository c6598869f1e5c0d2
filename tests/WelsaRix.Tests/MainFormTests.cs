/*
 * Drives the main window through its private controls on the shared UI thread, each test starting
 * from settings saved in a fresh config folder. The tests cover settings migration and the
 * corrupt-file fallback, the capture-source pickers against a live X window, the links between
 * video settings, the mini window and tray, and a short recording. The selectors and the About box
 * are modal, so their handling is queued with WhenShown before the click that opens them.
 */
using System.Diagnostics;
using WelsaRix.Models;
using WelsaRix.Services;
using WelsaRix.UI;
using Xunit;
using static WelsaRix.Tests.TestSupport;

namespace WelsaRix.Tests;

public class MainFormTests
{
    [Fact]
    public void StartsWithSavedSettingsMigratesThemAndListsEncoders()
    {
        // These saved NVENC values are the ones the first start is expected to migrate, as the
        // loads at the end check.
        var saved = RegionSettings(NewFolder());
        saved.FramesPerSecond = 60;
        saved.VideoEncoder = VideoEncoderKind.NvidiaH264;
        saved.NvencUsageMode = NvencUsageMode.GeneralCompatibility;
        saved.H264BitrateMbps = 16;
        WithMainForm(saved, form =>
        {
            Assert.Equal(60, Field<NumericUpDown>(form, "numFps").Value);
            Assert.Equal(5, Field<TabControl>(form, "tabMain").TabPages.Count);
            var encoders = Field<ComboBox>(form, "cboEncoder");
            // The saved NVIDIA encoder does not end up selected; the built-in MJPEG entry does,
            // and every later entry must be unavailable with a reason in Detail.
            var builtIn = Assert.IsType<EncoderCapability>(encoders.SelectedItem);
            Assert.True(builtIn.Kind == VideoEncoderKind.BuiltInMjpeg && builtIn.Available && builtIn.Implemented);
            Assert.All(encoders.Items.Cast<EncoderCapability>().Skip(1), x => Assert.False(x.Available || x.Detail.Length == 0));

            // The settings are read from disk while the form is still open, and the expected
            // values are the migrated ones, e.g. bitrate 16 → 24 with a 30 Mbps ceiling.
            var migrated = new SettingsStore().Load();
            Assert.Equal(NvencUsageMode.LowLatency, migrated.NvencUsageMode);
            Assert.Equal(NvencPreset.P6, migrated.NvencPreset);
            Assert.Equal(24, migrated.H264BitrateMbps);
            Assert.Equal(30, migrated.NvencMaxBitrateMbps);
        });
    }

    [Fact]
    public void VideoFirstMigrationRunsOnceAndKeepsLaterAudioChoices()
    {
        // The first start turns system audio on although it was saved off.
        WithMainForm(new RecorderSettings { OutputDirectory = NewFolder(), RecordSystemAudio = false },
            form => Assert.True(Field<CheckBox>(form, "chkSystemAudio").Checked));
        // WithMainForm left XDG_CONFIG_HOME pointing at its folder, so this store opens the file
        // the first form saved.
        var store = new SettingsStore();
        var chosen = store.Load();
        // As saved on Windows, where Media Foundation stays the chosen encoder.
        chosen.VideoEncoder = VideoEncoderKind.MediaFoundationH264;
        chosen.RecordSystemAudio = false;
        chosen.AacBitrateKbps = 96;
        store.Save(chosen);
        // A second start on the same folder must not repeat the migration, so the audio-off choice
        // and the 96 kbps AAC bitrate survive it.
        OnUiThread(() => new MainForm().Dispose());
        Assert.False(store.Load().RecordSystemAudio);
        Assert.Equal(96, store.Load().AacBitrateKbps);
    }

    [Fact]
    public void CorruptSettingsFileGivesDefaults()
    {
        // Points the store at an empty config folder, so FilePath lies under it. The truncated
        // JSON written next must give defaults rather than throw.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
        var store = new SettingsStore();
        Directory.CreateDirectory(Path.GetDirectoryName(store.FilePath)!);
        File.WriteAllText(store.FilePath, "{ \"FramesPerSecond\": [oops");
        var loaded = store.Load();
        Assert.Equal(30, loaded.FramesPerSecond);
        Assert.Equal(int.MinValue, loaded.MiniWindowX);
    }

    [Fact]
    public void MonitorModeListsScreensAndWindowModePicksAnXWindow()
    {
        // Places a real X client at 300,200 with size 120×100, so the screen point 340,240 used
        // below falls inside it.
        using var clock = Process.Start("xclock", "-geometry 120x100+300+200")!;
        WithMainForm(RegionSettings(NewFolder()), form =>
        {
            var mode = Field<ComboBox>(form, "cboCaptureMode");
            var source = Field<ComboBox>(form, "cboSource");
            // Index 1 is monitor mode. Index 2 is window mode, which opens the modal window picker
            // whose click is queued just before.
            mode.SelectedIndex = 1;
            Assert.Contains("(primary)", source.Text);
            Assert.True(WaitFor(() => new CaptureSourceService().GetWindows().Any(x => x.DisplayName.StartsWith("xclock"))));
            WhenShown<WindowTargetSelectorForm>(selector =>
            {
                // The picker's mouse handlers take client coordinates, so the screen point is
                // shifted by the picker's own position.
                var at = new MouseEventArgs(MouseButtons.Left, 1, 340 - selector.Left, 240 - selector.Top, 0);
                Invoke(selector, "Selector_MouseDown", selector, at);
                Invoke(selector, "Selector_MouseUp", selector, at);
            });
            mode.SelectedIndex = 2;
            Assert.True(WaitFor(() => source.Text.StartsWith("xclock (")));
            // The picked window's bounds are expected as 122×102, two pixels more each way than
            // the requested geometry.
            Assert.Equal(new Rectangle(300, 200, 122, 102), ((CaptureSourceInfo)source.SelectedItem!).Bounds);
        });
        clock.Kill();
    }

    [Fact]
    public void SelectRegionDragsARectangle()
    {
        WithMainForm(RegionSettings(NewFolder()), form =>
        {
            WhenShown<RegionSelectorForm>(selector =>
            {
                // Dragging from 50,60 to 250,210 gives a 200×150 region at 50,60, the text checked
                // once the click returns.
                Invoke(selector, "RegionSelectorForm_MouseDown", selector, new MouseEventArgs(MouseButtons.Left, 1, 50, 60, 0));
                Invoke(selector, "RegionSelectorForm_MouseUp", selector, new MouseEventArgs(MouseButtons.Left, 1, 250, 210, 0));
            });
            // PerformClick blocks while the modal selector is open, so the drag must already be
            // queued by WhenShown.
            Field<Button>(form, "btnSelectRegion").PerformClick();
            Assert.Equal("Region 50,60  200×150", Field<ComboBox>(form, "cboSource").Text);
            Assert.True(form.Visible);
        });
    }

    [Fact]
    public void VideoSettingsFollowProfilesFpsPresetsAndEncoder()
    {
        WithMainForm(RegionSettings(NewFolder()), form =>
        {
            var fps = Field<NumericUpDown>(form, "numFps");
            var fpsMode = Field<ComboBox>(form, "cboFpsMode");
            // Picking a preset sets the number. Typing 45, which matches no preset, flips the mode
            // back to Custom.
            fpsMode.SelectedItem = "60 FPS - Smooth";
            Assert.Equal(60, fps.Value);
            fps.Value = 45;
            Assert.Equal("Custom", fpsMode.SelectedItem);

            var profile = Field<ComboBox>(form, "cboRecordingProfile");
            profile.SelectedItem = "Compact";
            Assert.Equal("Compact", profile.SelectedItem);
            Assert.Equal(62, Field<NumericUpDown>(form, "numQuality").Value);
            Assert.StartsWith("Size: MJPEG", Field<Label>(form, "lblSizeEstimate").Text);

            var encoders = Field<ComboBox>(form, "cboEncoder");
            // Entries after the first are unavailable here yet can still be selected, which is
            // enough to show the bitrate fields and the NVENC rate controls.
            encoders.SelectedIndex = 1;
            profile.SelectedItem = "High quality";
            Assert.Equal(16, Field<NumericUpDown>(form, "numBitrate").Value);
            Assert.Equal("Estimated: ~7.3 GB/hour at 16 Mbps", Field<Label>(form, "lblSizeEstimate").Text);
            encoders.SelectedIndex = 2;
            Field<ComboBox>(form, "cboNvRate").SelectedItem = NvencRateControl.ConstQp;
            Assert.True(Field<NumericUpDown>(form, "numNvQp").Enabled);
            Assert.False(Field<NumericUpDown>(form, "numNvMaxBitrate").Enabled);
        });
    }

    [Fact]
    public void MiniWindowTrayAndAbout()
    {
        WithMainForm(RegionSettings(NewFolder()), form =>
        {
            var mini = Field<MiniRecorderForm>(form, "_miniForm");
            Field<Button>(form, "btnMini").PerformClick();
            Assert.True(mini.Visible && !form.Visible);
            Field<Button>(mini, "btnRestore").PerformClick();
            Assert.True(form.Visible && !mini.Visible);
            Field<Button>(form, "btnHide").PerformClick();
            Assert.True(!form.Visible && Field<NotifyIcon>(form, "trayIcon").Visible);
            Field<ToolStripMenuItem>(form, "trayOpenItem").PerformClick();
            Assert.True(form.Visible);
            var aboutShown = false;
            // AboutForm is modal too; closing it from the timer lets the About click return.
            WhenShown<AboutForm>(about => { aboutShown = true; about.Close(); });
            Field<Button>(form, "btnAbout").PerformClick();
            Assert.True(aboutShown);
        });
    }

    [Fact]
    public void RecordingGoesToTheChosenOutputFolderAndOpenFolderIsHarmless()
    {
        WithMainForm(RegionSettings(NewFolder()), form =>
        {
            var output = NewFolder();
            Field<TextBox>(form, "txtOutput").Text = output;
            // With open-folder checked, the stop must still end in "Video ready" rather than fail.
            Field<CheckBox>(form, "chkOpenFolder").Checked = true;
            Field<Button>(form, "btnRecord").PerformClick();
            Assert.True(WaitFor(() => Field<Button>(form, "btnStop").Enabled));
            Thread.Sleep(500);
            Field<Button>(form, "btnStop").PerformClick();
            Assert.True(WaitFor(() => Field<Label>(form, "lblStatus").Text.StartsWith("Video ready")));
            Assert.Single(Directory.GetFiles(output, "MTREC_*.avi"));
            // The folder typed into the text box is what the saved settings hold afterwards.
            Assert.Equal(output, new SettingsStore().Load().OutputDirectory);
        });
    }
}
