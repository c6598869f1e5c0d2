/*
 * Drives the recorder's main window. It loads the saved settings, rewrites some of them at
 * startup, fills the capture, encoder, audio and NVENC controls, and keeps those controls and the
 * settings object in step. The shared _settings instance is the hand-off point: ApplySettingsToUi
 * copies it into the controls, and ReadSettingsFromUi validates the controls, copies them back and
 * saves before RecorderEngine.Start receives it. Recorder events arrive through BeginInvoke and
 * update the buttons in ApplyState, while a 250 ms timer polls counters for the status labels. The
 * same window switches between full view, a floating mini window and tray-only mode, and global
 * hotkeys reach it through WndProc.
 */
using WelsaRix.Core;
using WelsaRix.Models;
using WelsaRix.Services;
using WelsaRix.UI;
using System.ComponentModel;
using System.Diagnostics;

namespace WelsaRix;

public class MainForm : Form
{
    /// <summary>
    /// One recorder instance serves the whole lifetime of the form. Every start, pause, stop and
    /// state check goes through it, and it is disposed when the form closes.
    /// </summary>
    private readonly RecorderEngine _recorder = new();
    private readonly SettingsStore _store = new();
    private readonly CaptureSourceService _captureSources = new();
    private readonly EncoderCapabilitiesService _encoderCapabilities = new();
    private readonly RecordingRecoveryService _recovery = new();
    private readonly CapturePlatformCapabilitiesService _capturePlatformService = new();
    /// <summary>
    /// Detected once in the constructor. Only its Summary text is used, and it is appended to the
    /// source status line.
    /// </summary>
    private readonly CapturePlatformCapabilities _capturePlatform;
    /// <summary>
    /// Live settings object shared by every handler. Controls are copied into it by
    /// ReadSettingsFromUi and by some handlers, and it is saved through _store at several points.
    /// </summary>
    private RecorderSettings _settings;
    /// <summary>
    /// Encoder list from the last detection. It stays empty until PopulateEncoders runs, which
    /// matters to the startup rewrite that searches it.
    /// </summary>
    private IReadOnlyList<EncoderCapability> _encoders = [];
    private GlobalHotkeyService? _hotkeys;
    /// <summary>
    /// Windows message posted when a registered global hotkey is pressed; its WParam holds the id
    /// given at registration.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// Region picked with the selector. Empty means no region, which blocks recording in Region
    /// mode and leaves the source list empty.
    /// </summary>
    private Rectangle _selectedRegion = Rectangle.Empty;
    /// <summary>
    /// Last size and position of the full window, kept in memory so ShowFullMode can restore it
    /// after mini or tray mode.
    /// </summary>
    private Rectangle _fullBounds;
    private UiPresentationMode _uiPresentation = UiPresentationMode.Full;
    /// <summary>
    /// Set only by the tray Exit item. While it is false, a user close hides the window to the tray
    /// instead of closing it.
    /// </summary>
    private bool _allowExit;
    /// <summary>
    /// False during construction, so handlers fired while controls are filled do not open pickers,
    /// apply presets or force the profile to Custom. It becomes true once startup is done.
    /// </summary>
    private bool _captureModeActionReady;
    /// <summary>
    /// True while a recording preset writes values, so the bitrate and quality handlers leave the
    /// profile selection alone.
    /// </summary>
    private bool _applyingRecordingProfile;
    private MiniRecorderForm? _miniForm;

    private IContainer? components;
    private Panel pnlHeader;
    private Panel pnlContent;
    private Label lblTitle;
    private Label lblTimer;
    private Label lblCaptureMode;
    private ComboBox cboCaptureMode;
    private Button btnRecord;
    private Button btnPause;
    private Button btnStop;
    private Button btnScreenshot;
    private Button btnEditor;
    private Button btnMini;
    private Button btnHide;
    private Button btnAbout;
    private TabControl tabMain;
    private TabPage tabCapture;
    private TabPage tabVideoSettings;
    private TabPage tabAudioSettings;
    private TabPage tabOutputSettings;
    private TabPage tabAdvanced;
    private Label lblStatus;
    private Label lblStats;
    private Label lblBackend;
    private Label lblSource;
    private ComboBox cboSource;
    private Button btnRefreshSources;
    private Button btnSelectRegion;
    private Label lblCaptureEngine;
    private ComboBox cboCaptureEngine;
    private CheckBox chkCursor;
    private Label lblFps;
    private NumericUpDown numFps;
    private ComboBox cboFpsMode;
    private Label lblQuality;
    private NumericUpDown numQuality;
    private Label lblEncoder;
    private ComboBox cboEncoder;
    private Label lblBitrate;
    private NumericUpDown numBitrate;
    private Label lblQueue;
    private NumericUpDown numQueue;
    private Label lblAutoStop;
    private NumericUpDown numAutoStop;
    private Label lblEncoderInfo;
    private Label lblRecordingProfile;
    private ComboBox cboRecordingProfile;
    private Label lblSizeEstimate;
    private Label lblAudio;
    private Label lblAudioMode;
    private ComboBox cboAudioMode;
    private CheckBox chkKeepSeparateAudio;
    private CheckBox chkSystemAudio;
    private CheckBox chkMicrophone;
    private CheckBox chkBuildMix;
    private Label lblSystemGain;
    private NumericUpDown numSystemGain;
    private Label lblMicGain;
    private NumericUpDown numMicGain;
    private CheckBox chkMuxAudio;
    private Label lblAacBitrate;
    private NumericUpDown numAacBitrate;
    private Label lblOutput;
    private TextBox txtOutput;
    private Button btnBrowse;
    private CheckBox chkOpenFolder;
    private Label lblMinDisk;
    private NumericUpDown numMinDisk;
    private Label lblHotkeys;
    private Label lblRecovery;
    private Button btnRecovery;
    private Label lblNvUsage;
    private ComboBox cboNvUsage;
    private Label lblNvPreset;
    private ComboBox cboNvPreset;
    private Label lblNvRate;
    private ComboBox cboNvRate;
    private Label lblNvProfile;
    private ComboBox cboNvProfile;
    private Label lblNvMaxBitrate;
    private NumericUpDown numNvMaxBitrate;
    private Label lblNvQp;
    private NumericUpDown numNvQp;
    private Label lblNvGop;
    private NumericUpDown numNvGop;
    private NotifyIcon trayIcon;
    private ContextMenuStrip trayMenu;
    private ToolStripMenuItem trayOpenItem;
    private ToolStripMenuItem trayMiniItem;
    private ToolStripSeparator traySeparator1;
    private ToolStripMenuItem trayRecordItem;
    private ToolStripMenuItem trayScreenshotItem;
    private ToolStripSeparator traySeparator2;
    private ToolStripMenuItem trayExitItem;
    private System.Windows.Forms.Timer uiTimer;

    /// <summary>
    /// Rewrites NVENC settings on every start when the encoder is NvidiaH264 with usage
    /// GeneralCompatibility. Usage becomes LowLatency, preset P5 becomes P6, a bitrate of exactly
    /// 16 Mbps becomes 24, and max bitrate is raised to at least 30. For example, P5 at 16 Mbps
    /// with max 20 becomes LowLatency, P6, 24 and 30. Because the usage always changes, the trigger
    /// stops matching unless GeneralCompatibility is chosen again.
    /// </summary>
    private void ApplyV2838QualityMigration()
    {
        bool changed = false;
        if (_settings.VideoEncoder == VideoEncoderKind.NvidiaH264 &&
            _settings.NvencUsageMode == NvencUsageMode.GeneralCompatibility)
        {
            _settings.NvencUsageMode = NvencUsageMode.LowLatency;
            changed = true;

            if (_settings.NvencPreset == NvencPreset.P5)
            {
                _settings.NvencPreset = NvencPreset.P6;
                changed = true;
            }

            if (_settings.H264BitrateMbps == 16)
            {
                _settings.H264BitrateMbps = 24;
                changed = true;
            }

            if (_settings.NvencMaxBitrateMbps < 30)
            {
                _settings.NvencMaxBitrateMbps = 30;
                changed = true;
            }
        }

        // The store is written only when a field was actually rewritten.
        if (changed)
            _store.Save(_settings);
    }

    /// <summary>
    /// Startup order matters. Combo boxes must be filled before ApplySettingsToUi selects items in
    /// them, and encoders must be detected before the video-first rewrite searches them.
    /// _captureModeActionReady is set only after every control holds its saved value, so selection
    /// handlers fired along the way stay passive.
    /// </summary>
    public MainForm()
    {
        InitializeComponent();
#pragma warning disable CA1416
        Text = "WelsaRix — V28.50 SOURCE FPS TELEMETRY";
        // If the executable's icon cannot be read, the exception is dropped and the form keeps its
        // default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
#pragma warning restore CA1416
        _settings = _store.Load();
        // Runs before the controls are filled, so the controls show the rewritten NVENC values.
        ApplyV2838QualityMigration();
        _capturePlatform = _capturePlatformService.Detect();
        PopulateCaptureModes();
        PopulateCaptureEngines();
        PopulateNvencOptions();
        PopulateRecordingProfiles();
        // Runs before PopulateEncoders because selecting an encoder fires
        // cboEncoder_SelectedIndexChanged, which copies the controls back into _settings. The
        // controls must already hold the saved values when that happens.
        ApplySettingsToUi();
        PopulateEncoders();
        // Needs both _encoders and the filled encoder list, so it must come after
        // PopulateEncoders.
        ApplyV2820VideoFirstMigration();
        // _captureModeActionReady is still false here, so selecting the matching profile only
        // changes the combo text and does not apply preset values.
        SyncRecordingProfileFromCurrentValues();
        UpdateSizeEstimate();
        // Called directly because the capture-mode handler returns early until the window handle
        // exists.
        RefreshSources();
        // Records the starting window bounds for later restores from mini or tray mode.
        _fullBounds = Bounds;
        _captureModeActionReady = true;
        // The mini window is created once and reused. Its three requests go to the same toggle and
        // presentation methods as the tray menu.
        _miniForm = new MiniRecorderForm();
        _miniForm.RecordStopRequested += (_, _) => ToggleRecordingFromMini();
        _miniForm.RestoreRequested += (_, _) => ShowFullMode();
        _miniForm.HideRequested += (_, _) => HideToTray();

        try
        {
            var icon = Icon ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (icon is not null)
            {
                trayIcon.Icon = icon;
                _miniForm.SetAppIcon(icon);
            }
        }
        catch
        {
        }
        // BeginInvoke queues each recorder event onto the UI thread, so ApplyState and the dialogs
        // run there whatever thread raises the event. Events that arrive after disposal or before
        // the handle exists are dropped.
        _recorder.StateChanged += (_, s) =>
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() => ApplyState(s)));
        };
        _recorder.AutoStopRequested += (_, _) =>
        {
            if (IsDisposed || !IsHandleCreated) return;
            // An automatic stop finalizes with the recorder's own LastStopReason instead of the
            // user text.
            BeginInvoke(new Action(async () => await StopRecordingAsync(autoStopped: true)));
        };
        _recorder.Faulted += (_, ex) =>
        {
            if (IsDisposed || !IsHandleCreated) return;
            // Shows the full exception text, stack included, not just the message.
            BeginInvoke(new Action(() => MessageBox.Show(this, ex.ToString(), "Recording error", MessageBoxButtons.OK, MessageBoxIcon.Error)));
        };
        // Starts the 250 ms polling that refreshes the timer and the counters in uiTimer_Tick.
        uiTimer.Start();
        // The FPS preset list and the number box update each other. Each side writes only when its
        // value differs, which stops the two handlers from looping.
        cboFpsMode.SelectedIndexChanged += (_, _) => ApplyFpsModeSelection();
        numFps.ValueChanged += (_, _) => SyncFpsModeFromNumeric();
        // Aligns the FPS preset list with the loaded frame rate once both handlers are attached.
        SyncFpsModeFromNumeric();
        numBitrate.ValueChanged += (_, _) =>
        {
            // This guard stops the profile from being forced to "Custom" while the constructor is
            // still loading saved values into the controls, or while a chosen preset sets them.
            if (!_captureModeActionReady || _applyingRecordingProfile) return;
            cboRecordingProfile.SelectedItem = "Custom";
            UpdateSizeEstimate();
        };
        numQuality.ValueChanged += (_, _) =>
        {
            if (!_captureModeActionReady || _applyingRecordingProfile) return;
            cboRecordingProfile.SelectedItem = "Custom";
            UpdateSizeEstimate();
        };
        // AAC changes update the size estimate but do not mark the profile as Custom.
        numAacBitrate.ValueChanged += (_, _) =>
        {
            if (!_captureModeActionReady) return;
            UpdateSizeEstimate();
        };
        chkMuxAudio.CheckedChanged += (_, _) => UpdateSizeEstimate();
        // Hotkeys need the window handle, so registration waits until the form is shown.
        Shown += MainForm_Shown;
    }

    /// <summary>
    /// Registers the global hotkeys and scans the output folder for recoverable sessions; the ??=
    /// reuses an existing hotkey service instead of creating another. If registration fails, the
    /// hotkey label is replaced with a warning, and the buttons still work.
    /// </summary>
    private void MainForm_Shown(object? sender, EventArgs e)
    {
        _hotkeys ??= new GlobalHotkeyService(Handle);
        if (!_hotkeys.RegisterDefaults())
            lblHotkeys.Text = "Global hotkeys unavailable (F11/F12 is already used by another app).";
        UpdateRecoveryStatus();
    }

    /// <summary>
    /// Handles WM_HOTKEY for the two known ids by calling the same click handlers as the buttons,
    /// and returns without calling the base for them. Every other message, including hotkeys with
    /// other ids, goes to base.WndProc.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY)
        {
            var id = m.WParam.ToInt32();
            // This id toggles recording: Idle starts it, Recording or Paused stops it, and
            // Stopping or Faulted ignores the key.
            if (id == 19796)
            {
                if (_recorder.State == RecorderState.Idle) btnRecord_Click(this, EventArgs.Empty);
                else if (_recorder.State is RecorderState.Recording or RecorderState.Paused) btnStop_Click(this, EventArgs.Empty);
                return;
            }
            // This id takes a screenshot only while Idle; in any other state the key is swallowed.
            if (id == 19797)
            {
                if (_recorder.State == RecorderState.Idle) btnScreenshot_Click(this, EventArgs.Empty);
                return;
            }
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Re-detects encoders and rebuilds the list. It selects the saved encoder kind only if that
    /// entry is both implemented and available, and otherwise falls back to the first entry.
    /// Selecting fires cboEncoder_SelectedIndexChanged, which copies the current control values
    /// into _settings; BeginUpdate only suppresses redraw, not that event.
    /// </summary>
    private void PopulateEncoders()
    {
        _encoders = _encoderCapabilities.Detect();
        cboEncoder.BeginUpdate();
        try
        {
            cboEncoder.Items.Clear();
            foreach (var encoder in _encoders) cboEncoder.Items.Add(encoder);
            var selectedIndex = _encoders.ToList().FindIndex(x => x.Kind == _settings.VideoEncoder && x.Implemented && x.Available);
            cboEncoder.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
        }
        finally { cboEncoder.EndUpdate(); }
        UpdateEncoderInfo();
    }

    /// <summary>
    /// Moves audio and encoder settings toward H.264 with muxed system audio when a trigger
    /// matches, pushes the result back into the controls and saves. Example: saved 5 fps with Media
    /// Foundation H.264 at 8 Mbps, a usable NvidiaH264 entry and one screen become 30 fps, 16 Mbps,
    /// AAC 192 with mux and system audio on, encoder NvidiaH264 and Monitor mode.
    /// </summary>
    private void ApplyV2820VideoFirstMigration()
    {
        // Runs once: the mark is saved with the settings, so later launches keep the user's own
        // choices even when they still match a trigger.
        if (_settings.VideoFirstMigrationApplied) return;
        // When neither trigger matches, the flag is set only in memory. It reaches the store with
        // the next save, such as the one in ReadSettingsFromUi or on close.
        _settings.VideoFirstMigrationApplied = true;
        // Two triggers: a legacy frame rate of 5 fps or less with Media Foundation H.264, or the
        // combination of Media Foundation, full desktop and Auto backend. If neither holds,
        // nothing else changes.
        var legacyFpsDefault = _settings.FramesPerSecond <= 5 &&
                               _settings.VideoEncoder == VideoEncoderKind.MediaFoundationH264;
        var firstRunDefault = _settings.VideoEncoder == VideoEncoderKind.MediaFoundationH264 &&
                              _settings.CaptureMode == CaptureMode.VirtualDesktop &&
                              _settings.CaptureBackendPreference == CaptureBackendPreference.Auto;

        if (!legacyFpsDefault && !firstRunDefault)
            return;

        if (legacyFpsDefault)
            _settings.FramesPerSecond = 30;

        // Raises the bitrate to at least 16 Mbps but keeps a higher saved value: 8 becomes 16 and
        // 24 stays 24.
        _settings.H264BitrateMbps = Math.Max(16, _settings.H264BitrateMbps);
        _settings.AacBitrateKbps = 192;
        _settings.MuxAudioIntoMp4 = true;
        _settings.RecordSystemAudio = true;

        var nvenc = _encoders.FirstOrDefault(x =>
            x.Kind == VideoEncoderKind.NvidiaH264 && x.Implemented && x.Available);
        if (nvenc is not null)
        {
            _settings.VideoEncoder = VideoEncoderKind.NvidiaH264;

            // The switch to Monitor mode needs both the frame-rate trigger and a single screen.
            // With several screens, the saved mode is kept.
            if (legacyFpsDefault && Screen.AllScreens.Length == 1)
                _settings.CaptureMode = CaptureMode.Monitor;
        }

        // Copies the rewritten values into the controls. ApplySettingsToUi does not touch the
        // encoder combo, so the loop below selects the new encoder kind by hand and skips entries
        // that are not usable.
        ApplySettingsToUi();
        for (var i = 0; i < cboEncoder.Items.Count; i++)
        {
            if (cboEncoder.Items[i] is not EncoderCapability encoder)
                continue;

            var recommended = encoder.Available && encoder.Implemented &&
                encoder.Kind == _settings.VideoEncoder;

            if (recommended)
            {
                cboEncoder.SelectedIndex = i;
                break;
            }
        }

        _store.Save(_settings);
    }

    /// <summary>
    /// Builds the encoder description from the selected entry and the values currently in
    /// _settings. Callers therefore copy control values into _settings first when the text should
    /// show them. There are four cases: not implemented (preflight result plus Detail), Media
    /// Foundation (bitrate and AAC mux), NvidiaH264 (preset, rate control, profile, then CQP or
    /// bitrate, plus GOP) and any other ready encoder.
    /// </summary>
    private void UpdateEncoderInfo()
    {
        if (cboEncoder.SelectedItem is not EncoderCapability encoder)
        {
            lblEncoderInfo.Text = "Encoder capability: unavailable";
            return;
        }

        lblEncoderInfo.Text = !encoder.Implemented
            ? (encoder.Available
                ? $"Encoder: {encoder.DisplayName} • direct NVENC runtime/session preflight passed • encode output still gated"
                : $"Encoder: {encoder.DisplayName} • unavailable / preflight failed")
            : encoder.Kind == VideoEncoderKind.MediaFoundationH264
                ? $"Encoder: {encoder.DisplayName} • ready • H.264 MP4 • {_settings.H264BitrateMbps} Mbps • AAC mux {(_settings.MuxAudioIntoMp4 ? _settings.AacBitrateKbps + " kbps" : "off")}"
                : encoder.Kind == VideoEncoderKind.NvidiaH264
                    ? (_settings.NvencRateControl == Models.NvencRateControl.ConstQp
                        ? $"Encoder: {encoder.DisplayName} • direct NVENC {_settings.NvencPreset}/{_settings.NvencRateControl}/{_settings.NvencH264Profile} • CQP {_settings.NvencConstQp} • GOP {_settings.NvencGopSeconds}s • MP4/AAC + .h264 recovery"
                        : $"Encoder: {encoder.DisplayName} • direct NVENC {_settings.NvencPreset}/{_settings.NvencRateControl}/{_settings.NvencH264Profile} • {_settings.H264BitrateMbps} Mbps • GOP {_settings.NvencGopSeconds}s • MP4/AAC + .h264 recovery")
                    : $"Encoder: {encoder.DisplayName} • ready";
        if (!encoder.Implemented && !string.IsNullOrWhiteSpace(encoder.Detail))
            lblEncoderInfo.Text += " • " + encoder.Detail;

        // Controls are enabled here only while Idle, so during a recording the disabling done by
        // ApplyState is not undone.
        if (_recorder.State == RecorderState.Idle)
        {
            // Bitrate and AAC mux apply to both H.264 encoders, while MJPEG quality applies only
            // to BuiltInMjpeg.
            numBitrate.Enabled = encoder.Kind is VideoEncoderKind.MediaFoundationH264 or VideoEncoderKind.NvidiaH264;
            chkMuxAudio.Enabled = encoder.Kind is VideoEncoderKind.MediaFoundationH264 or VideoEncoderKind.NvidiaH264;
            numAacBitrate.Enabled = encoder.Kind is VideoEncoderKind.MediaFoundationH264 or VideoEncoderKind.NvidiaH264 && chkMuxAudio.Checked;
            numQuality.Enabled = encoder.Kind == VideoEncoderKind.BuiltInMjpeg;

            var nvenc = encoder.Kind == VideoEncoderKind.NvidiaH264;
            cboNvPreset.Enabled = nvenc;
            cboNvRate.Enabled = nvenc;
            cboNvProfile.Enabled = nvenc;
            cboNvUsage.Enabled = nvenc;
            // Max bitrate is enabled only for Vbr, and the QP box only for ConstQp.
            numNvMaxBitrate.Enabled = nvenc && cboNvRate.SelectedItem is Models.NvencRateControl rate && rate == Models.NvencRateControl.Vbr;
            numNvQp.Enabled = nvenc && cboNvRate.SelectedItem is Models.NvencRateControl qp && qp == Models.NvencRateControl.ConstQp;
            numNvGop.Enabled = nvenc;
        }
    }

    /// <summary>
    /// Copies the encoder-related controls into _settings before refreshing the info text, so the
    /// label matches the screen without a full ReadSettingsFromUi. previousEncoder is the entry now
    /// selected, and the bitrate is stored only when that entry is one of the H.264 encoders.
    /// </summary>
    private void cboEncoder_SelectedIndexChanged(object sender, EventArgs e)
    {
        var previousEncoder = cboEncoder.SelectedItem as EncoderCapability;
        if (previousEncoder?.Kind is VideoEncoderKind.MediaFoundationH264 or VideoEncoderKind.NvidiaH264)
            _settings.H264BitrateMbps = (int)numBitrate.Value;
        _settings.MuxAudioIntoMp4 = chkMuxAudio.Checked;
        _settings.AacBitrateKbps = NormalizeAacKbps((int)numAacBitrate.Value);
        // Empty selections fall back to P5, Vbr, High and GeneralCompatibility, the same defaults
        // ReadSettingsFromUi uses.
        _settings.NvencPreset = cboNvPreset.SelectedItem is Models.NvencPreset preset ? preset : Models.NvencPreset.P5;
        _settings.NvencRateControl = cboNvRate.SelectedItem is Models.NvencRateControl rc ? rc : Models.NvencRateControl.Vbr;
        _settings.NvencH264Profile = cboNvProfile.SelectedItem is Models.NvencH264Profile profile ? profile : Models.NvencH264Profile.High;
        _settings.NvencUsageMode = cboNvUsage.SelectedItem is Models.NvencUsageMode usage ? usage : Models.NvencUsageMode.GeneralCompatibility;
        // Max bitrate is never stored below the target bitrate: a max of 20 with a bitrate of 24
        // is saved as 24.
        _settings.NvencMaxBitrateMbps = Math.Max((int)numNvMaxBitrate.Value, _settings.H264BitrateMbps);
        _settings.NvencConstQp = (int)numNvQp.Value;
        _settings.NvencGopSeconds = (int)numNvGop.Value;
        UpdateEncoderInfo();
    }

    /// <summary>
    /// Enables the max-bitrate box for Vbr and the QP box for ConstQp, but only while Idle with
    /// NvidiaH264 selected, then refreshes the info text.
    /// </summary>
    private void cboNvRate_SelectedIndexChanged(object? sender, EventArgs e)
    {
        var nvenc = _recorder.State == RecorderState.Idle &&
                    cboEncoder.SelectedItem is EncoderCapability ec &&
                    ec.Kind == VideoEncoderKind.NvidiaH264;
        numNvMaxBitrate.Enabled = nvenc &&
                                  cboNvRate.SelectedItem is Models.NvencRateControl rc &&
                                  rc == Models.NvencRateControl.Vbr;
        numNvQp.Enabled = nvenc &&
                          cboNvRate.SelectedItem is Models.NvencRateControl qp &&
                          qp == Models.NvencRateControl.ConstQp;
        UpdateEncoderInfo();
    }

    /// <summary>
    /// Snaps any value to the nearest of 96, 128, 160 and 192 kbps. OrderBy is stable, so a tie
    /// picks the lower rate: 112 is 16 away from both 96 and 128 and gives 96, while 150 gives 160.
    /// </summary>
    private static int NormalizeAacKbps(int value)
    {
        return new[] { 96, 128, 160, 192 }.OrderBy(x => Math.Abs(x - value)).First();
    }

    /// <summary>
    /// The AAC box follows the mux box only while the mux box itself is enabled, that is, for an
    /// H.264 encoder while Idle.
    /// </summary>
    private void chkMuxAudio_CheckedChanged(object sender, EventArgs e)
    {
        numAacBitrate.Enabled = chkMuxAudio.Enabled && chkMuxAudio.Checked;
        UpdateEncoderInfo();
    }

    /// <summary>
    /// Each item carries its CaptureMode value, and lookups elsewhere match on Mode. Index 0, Full
    /// desktop, is the fallback when no saved mode matches.
    /// </summary>
    private void PopulateCaptureModes()
    {
        cboCaptureMode.Items.Clear();
        cboCaptureMode.Items.Add(new CaptureModeItem(CaptureMode.VirtualDesktop, "Full desktop"));
        cboCaptureMode.Items.Add(new CaptureModeItem(CaptureMode.Monitor, "Monitor"));
        cboCaptureMode.Items.Add(new CaptureModeItem(CaptureMode.Window, "Window"));
        cboCaptureMode.Items.Add(new CaptureModeItem(CaptureMode.Region, "Region"));
    }

    /// <summary>
    /// Index 0, Auto, is the fallback in ApplySettingsToUi when the saved preference matches no
    /// item.
    /// </summary>
    private void PopulateCaptureEngines()
    {
        cboCaptureEngine.Items.Clear();
        cboCaptureEngine.Items.Add(new CaptureBackendItem(CaptureBackendPreference.Auto, "Auto (WGC → native fallback)"));
        cboCaptureEngine.Items.Add(new CaptureBackendItem(CaptureBackendPreference.WindowsGraphicsCapture, "Windows Graphics Capture / D3D11"));
        cboCaptureEngine.Items.Add(new CaptureBackendItem(CaptureBackendPreference.NativeBitBlt, "Native Win32 BitBlt only"));
        cboCaptureEngine.Items.Add(new CaptureBackendItem(CaptureBackendPreference.CompatibilityGdi, "Compatibility GDI only"));
    }

    /// <summary>
    /// Binds each NVENC combo to its enum values, so SelectedItem is a boxed enum value. This lets
    /// ApplySettingsToUi select an item by assigning the settings value directly.
    /// </summary>
    private void PopulateNvencOptions()
    {
        cboNvPreset.DataSource = Enum.GetValues<NvencPreset>();
        cboNvRate.DataSource = Enum.GetValues<NvencRateControl>();
        cboNvProfile.DataSource = Enum.GetValues<NvencH264Profile>();
        cboNvUsage.DataSource = Enum.GetValues<NvencUsageMode>();
    }
    

    /// <summary>
    /// Index 1 is Balanced in the item list built in InitializeComponent. This runs while
    /// _captureModeActionReady is false, so the preset handler returns without changing any values.
    /// </summary>
    private void PopulateRecordingProfiles()
    {
        cboRecordingProfile.SelectedIndex = 1;
    }

    /// <summary>
    /// Applies a named preset to bitrate, MJPEG quality and AAC; High quality also sets 30 fps and
    /// a queue of at least 24. It then raises the NVENC max bitrate to the new bitrate, switches to
    /// a usable Media Foundation H.264 encoder if one exists and refreshes the labels. Custom only
    /// refreshes the estimate.
    /// </summary>
    private void cboRecordingProfile_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (!_captureModeActionReady ||
            cboRecordingProfile.SelectedItem is not string profile) return;
        // Without this flag, the bitrate and quality ValueChanged handlers would set the selection
        // back to Custom partway through the preset and re-enter this handler.
        _applyingRecordingProfile = true;
        switch (profile)
        {
            case "Compact":
                numBitrate.Value = 5;
                numQuality.Value = 62;
                numAacBitrate.Value = 96;
                break;
            case "Balanced":
                numBitrate.Value = 8;
                numQuality.Value = 72;
                numAacBitrate.Value = 128;
                break;
            case "High quality":
                numFps.Value = 30;
                numBitrate.Value = 16;
                numQuality.Value = 86;
                numAacBitrate.Value = 192;
                // Keeps a larger queue: 40 stays 40, while 12 becomes 24.
                numQueue.Value = Math.Max(numQueue.Value, 24);
                break;
            default:
                _applyingRecordingProfile = false;
                UpdateSizeEstimate();
                return;
        }
        _applyingRecordingProfile = false;

        // Keeps the max bitrate at or above the target: High quality with a max of 10 raises it to
        // 16.
        if (numNvMaxBitrate.Value < numBitrate.Value)
            numNvMaxBitrate.Value = numBitrate.Value;

        // Presets switch to Media Foundation H.264 when it is usable. If no match is found,
        // FirstOrDefault returns the default tuple with index 0, so the following check
        // re-verifies that entry, usability included, before selecting it.
        var h264EncoderIndex = cboEncoder.Items
            .Cast<object>()
            .Select((item, index) => (item, index))
            .FirstOrDefault(x =>
                x.item is EncoderCapability encoder &&
                encoder.Kind == VideoEncoderKind.MediaFoundationH264 &&
                encoder.Implemented && encoder.Available).index;
        if (cboEncoder.Items.Count > h264EncoderIndex && h264EncoderIndex >= 0 &&
            cboEncoder.Items[h264EncoderIndex] is EncoderCapability h264Encoder &&
            h264Encoder.Kind == VideoEncoderKind.MediaFoundationH264 &&
            h264Encoder.Implemented && h264Encoder.Available)
        {
            cboEncoder.SelectedIndex = h264EncoderIndex;
        }

        UpdateSizeEstimate();
        UpdateEncoderInfo();
    }

    /// <summary>
    /// Names the profile that matches the current bitrate and AAC pair, rounding AAC first; FPS and
    /// MJPEG quality are not compared. 16 Mbps with 190 kbps rounds to 16/192 and shows High
    /// quality, while 24 Mbps shows Custom.
    /// </summary>
    private void SyncRecordingProfileFromCurrentValues()
    {
        if (cboRecordingProfile.Items.Count == 0) return;
        var bitrate = (int)numBitrate.Value;
        var aac = NormalizeAacKbps((int)numAacBitrate.Value);
        var profile = (bitrate, aac) switch
        {
            (5, 96) => "Compact",
            (8, 128) => "Balanced",
            (16, 192) => "High quality",
            _ => "Custom"
        };
        cboRecordingProfile.SelectedItem = profile;
    }

    /// <summary>
    /// Selects the first usable Media Foundation H.264 entry and reports whether one existed.
    /// Selecting it fires the encoder handler, which refreshes _settings and the info text.
    /// </summary>
    private bool TrySelectMediaFoundationH264()
    {
        for (var i = 0; i < cboEncoder.Items.Count; i++)
        {
            if (cboEncoder.Items[i] is EncoderCapability encoder &&
                encoder.Kind == VideoEncoderKind.MediaFoundationH264 &&
                encoder.Implemented && encoder.Available)
            {
                cboEncoder.SelectedIndex = i;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads the number before the first space of a preset label, so "60 FPS - Smooth" gives 60. It
    /// clamps that number to the FPS box range of 5 to 144 and writes it only if it differs.
    /// Custom, and labels without a leading number, leave the box unchanged.
    /// </summary>
    private void ApplyFpsModeSelection()
    {
        if (cboFpsMode.SelectedItem is not string label || label == "Custom") return;
        var spaceIndex = label.IndexOf(' ');
        if (spaceIndex <= 0 || !int.TryParse(label[..spaceIndex], out var fps)) return;
        fps = Math.Clamp(fps, (int)numFps.Minimum, (int)numFps.Maximum);
        if ((int)numFps.Value != fps)
            numFps.Value = fps;
    }

    /// <summary>
    /// Selects the preset whose label starts with the value plus " FPS"; the space in the prefix
    /// keeps 14 from matching "144 FPS". A value with no preset, such as 45, selects the last item,
    /// Custom. The resulting ApplyFpsModeSelection call then writes nothing, because it returns for
    /// Custom and a matching preset already has the same value.
    /// </summary>
    private void SyncFpsModeFromNumeric()
    {
        if (cboFpsMode is null) return;
        var fps = (int)numFps.Value;
        var prefix = fps + " FPS";
        for (var i = 0; i < cboFpsMode.Items.Count; i++)
        {
            if (cboFpsMode.Items[i] is string text && text.StartsWith(prefix, StringComparison.Ordinal))
            {
                if (cboFpsMode.SelectedIndex != i) cboFpsMode.SelectedIndex = i;
                return;
            }
        }
        if (cboFpsMode.Items.Count > 0 && cboFpsMode.SelectedIndex != cboFpsMode.Items.Count - 1)
            cboFpsMode.SelectedIndex = cboFpsMode.Items.Count - 1;
    }

    /// <summary>
    /// Estimates file size per hour from the video bitrate plus the AAC bitrate when muxing is on.
    /// Mbps × 3600 s ÷ 8 bits ÷ 1000 gives decimal GB: 8 Mbps with 128 kbps AAC is 8.128 × 3600 ÷ 8
    /// ÷ 1000 ≈ 3.66, shown as ~3.7 GB/hour. MJPEG has no bitrate setting, so it gets a warning
    /// text instead.
    /// </summary>
    private void UpdateSizeEstimate()
    {
        if (lblSizeEstimate is null) return;
        if (cboEncoder.SelectedItem is EncoderCapability encoder && encoder.Kind == VideoEncoderKind.BuiltInMjpeg)
        {
            lblSizeEstimate.Text = $"Size: MJPEG is very large • quality {(int)numQuality.Value}. Use H.264 MP4 for smaller files.";
            return;
        }
        var videoMbps = (double)numBitrate.Value;
        var audioMbps = chkMuxAudio.Checked ? (double)numAacBitrate.Value / 1000d : 0d;
        var gbPerHour = (videoMbps + audioMbps) * 3600d / 8d / 1000d;
        lblSizeEstimate.Text = $"Estimated: ~{gbPerHour:0.0} GB/hour at {videoMbps:0} Mbps";
    }

    /// <summary>
    /// Copies _settings into every control except the encoder combo. Each numeric value is first
    /// clamped to its control's Minimum and Maximum, because NumericUpDown.Value throws for values
    /// outside that range.
    /// </summary>
    private void ApplySettingsToUi()
    {
        txtOutput.Text = _settings.OutputDirectory;
        numFps.Value = Math.Clamp(_settings.FramesPerSecond, (int)numFps.Minimum, (int)numFps.Maximum);
        SyncFpsModeFromNumeric();
        numQuality.Value = Math.Clamp(_settings.JpegQuality, (int)numQuality.Minimum, (int)numQuality.Maximum);
        chkCursor.Checked = _settings.ShowCursor;
        chkOpenFolder.Checked = _settings.OpenFolderAfterStop;
        numAutoStop.Value = Math.Clamp(_settings.AutoStopMinutes, (int)numAutoStop.Minimum, (int)numAutoStop.Maximum);
        chkMicrophone.Checked = _settings.RecordMicrophone;
        chkKeepSeparateAudio.Checked = _settings.KeepSeparateAudioFiles;
        chkSystemAudio.Checked = _settings.RecordSystemAudio;
        // Selecting an audio mode rewrites the system, microphone and mux check boxes. The saved
        // mux value is applied after this, so it wins.
        ApplyAudioModeFromSettings();
        numMinDisk.Value = Math.Clamp(_settings.MinimumFreeDiskMb, (int)numMinDisk.Minimum, (int)numMinDisk.Maximum);
        chkBuildMix.Checked = _settings.BuildMixedAudioTrack;
        numSystemGain.Value = Math.Clamp(_settings.SystemAudioGainPercent, (int)numSystemGain.Minimum, (int)numSystemGain.Maximum);
        numMicGain.Value = Math.Clamp(_settings.MicrophoneGainPercent, (int)numMicGain.Minimum, (int)numMicGain.Maximum);
        // Queue capacities below 24 are raised in the settings themselves, not just on screen.
        if (_settings.EncoderQueueCapacity < 24)
            _settings.EncoderQueueCapacity = 24;
        numQueue.Value = Math.Clamp(_settings.EncoderQueueCapacity, (int)numQueue.Minimum, (int)numQueue.Maximum);
        numBitrate.Value = Math.Clamp(_settings.H264BitrateMbps, (int)numBitrate.Minimum, (int)numBitrate.Maximum);
        chkMuxAudio.Checked = _settings.MuxAudioIntoMp4;
        numAacBitrate.Value = Math.Clamp(_settings.AacBitrateKbps, (int)numAacBitrate.Minimum, (int)numAacBitrate.Maximum);
        cboNvPreset.SelectedItem = _settings.NvencPreset;
        cboNvRate.SelectedItem = _settings.NvencRateControl;
        cboNvProfile.SelectedItem = _settings.NvencH264Profile;
        cboNvUsage.SelectedItem = _settings.NvencUsageMode;
        numNvMaxBitrate.Value = Math.Clamp(_settings.NvencMaxBitrateMbps, (int)numNvMaxBitrate.Minimum, (int)numNvMaxBitrate.Maximum);
        numNvQp.Value = Math.Clamp(_settings.NvencConstQp, (int)numNvQp.Minimum, (int)numNvQp.Maximum);
        numNvGop.Value = Math.Clamp(_settings.NvencGopSeconds, (int)numNvGop.Minimum, (int)numNvGop.Maximum);
        // PopulateCaptureEngines must have filled the list first, since every item is cast to
        // CaptureBackendItem here.
        for (var i = 0; i < cboCaptureEngine.Items.Count; i++)
        {
            if (((CaptureBackendItem)cboCaptureEngine.Items[i]).Preference == _settings.CaptureBackendPreference)
            { cboCaptureEngine.SelectedIndex = i; break; }
        }
        if (cboCaptureEngine.SelectedIndex < 0) cboCaptureEngine.SelectedIndex = 0;
        // The region is restored before the mode is selected, because the mode handler rebuilds
        // the source list from _selectedRegion.
        _selectedRegion = _settings.CaptureMode == CaptureMode.Region
            ? _settings.CaptureRectangle
            : Rectangle.Empty;
        for (var i = 0; i < cboCaptureMode.Items.Count; i++)
        {
            if (((CaptureModeItem)cboCaptureMode.Items[i]).Mode == _settings.CaptureMode)
            {
                cboCaptureMode.SelectedIndex = i;
                break;
            }
        }
        if (cboCaptureMode.SelectedIndex < 0) cboCaptureMode.SelectedIndex = 0;
    }

    /// <summary>
    /// Maps the two saved audio flags to one of four fixed modes: both gives 2, system only gives
    /// 0, microphone only gives 1 and none gives 3. Index 4, the custom mode, is never chosen here.
    /// </summary>
    private void ApplyAudioModeFromSettings()
    {
        if (_settings.RecordSystemAudio && _settings.RecordMicrophone)
            cboAudioMode.SelectedIndex = 2;
        else if (_settings.RecordSystemAudio)
            cboAudioMode.SelectedIndex = 0;
        else if (_settings.RecordMicrophone)
            cboAudioMode.SelectedIndex = 1;
        else
            cboAudioMode.SelectedIndex = 3;
    }

    /// <summary>
    /// Indexes 0 to 3 are fixed modes that set the system-audio, microphone and mux boxes; mux is
    /// off only for index 3, video only. Index 4 leaves the boxes as they are and lets the user
    /// edit them while Idle.
    /// </summary>
    private void cboAudioMode_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (cboAudioMode.SelectedIndex < 0) return;
        var custom = cboAudioMode.SelectedIndex == 4;
        if (!custom)
        {
            chkSystemAudio.Checked = cboAudioMode.SelectedIndex is 0 or 2;
            chkMicrophone.Checked = cboAudioMode.SelectedIndex is 1 or 2;
            chkMuxAudio.Checked = cboAudioMode.SelectedIndex != 3;
        }
        chkSystemAudio.Enabled = custom && _recorder.State == RecorderState.Idle;
        chkMicrophone.Enabled = custom && _recorder.State == RecorderState.Idle;
        UpdateSizeEstimate();
    }

    /// <summary>
    /// Copies and validates every control into _settings, then saves. It runs before each recording
    /// and screenshot, and on close while Idle. Validation failures throw InvalidOperationException
    /// with a message for the user; fields assigned before the throw keep their new values in
    /// memory but are not saved.
    /// </summary>
    private void ReadSettingsFromUi()
    {
        _settings.OutputDirectory = txtOutput.Text.Trim();
        if (string.IsNullOrWhiteSpace(_settings.OutputDirectory))
            throw new InvalidOperationException("Please choose an output folder.");
        _settings.FramesPerSecond = (int)numFps.Value;
        _settings.JpegQuality = (int)numQuality.Value;
        _settings.ShowCursor = chkCursor.Checked;
        _settings.OpenFolderAfterStop = chkOpenFolder.Checked;
        _settings.AutoStopMinutes = (int)numAutoStop.Value;
        _settings.RecordMicrophone = chkMicrophone.Checked;
        _settings.KeepSeparateAudioFiles = chkKeepSeparateAudio.Checked;
        _settings.RecordSystemAudio = chkSystemAudio.Checked;
        _settings.MinimumFreeDiskMb = (int)numMinDisk.Value;
        _settings.BuildMixedAudioTrack = chkBuildMix.Checked;
        _settings.SystemAudioGainPercent = (int)numSystemGain.Value;
        _settings.MicrophoneGainPercent = (int)numMicGain.Value;
        _settings.EncoderQueueCapacity = (int)numQueue.Value;
        _settings.H264BitrateMbps = (int)numBitrate.Value;
        _settings.MuxAudioIntoMp4 = chkMuxAudio.Checked;
        _settings.AacBitrateKbps = NormalizeAacKbps((int)numAacBitrate.Value);
        _settings.NvencPreset = cboNvPreset.SelectedItem is NvencPreset preset ? preset : NvencPreset.P5;
        _settings.NvencRateControl = cboNvRate.SelectedItem is NvencRateControl rc ? rc : NvencRateControl.Vbr;
        _settings.NvencH264Profile = cboNvProfile.SelectedItem is NvencH264Profile profile ? profile : NvencH264Profile.High;
        _settings.NvencUsageMode = cboNvUsage.SelectedItem is NvencUsageMode usage ? usage : NvencUsageMode.GeneralCompatibility;
        _settings.NvencMaxBitrateMbps = Math.Max((int)numNvMaxBitrate.Value, _settings.H264BitrateMbps);
        _settings.NvencConstQp = (int)numNvQp.Value;
        _settings.NvencGopSeconds = (int)numNvGop.Value;
        var backend = cboCaptureEngine.SelectedItem as CaptureBackendItem;
        // With no backend selected, the previous preference is kept.
        if (backend is not null) _settings.CaptureBackendPreference = backend.Preference;
        var mode = SelectedMode;
        _settings.CaptureMode = mode;
        if (cboEncoder.SelectedItem is EncoderCapability selectedEncoder)
        {
            // An encoder that is unavailable or not implemented stops the start with its Detail
            // text.
            if (!selectedEncoder.Available)
                throw new InvalidOperationException(selectedEncoder.DisplayName + " is unavailable on this machine. " + selectedEncoder.Detail);
            if (!selectedEncoder.Implemented)
                throw new InvalidOperationException(selectedEncoder.DisplayName + " is detected/planned but is not wired into this build yet. Choose Built-in MJPEG / AVI or Windows Media Foundation H.264.");
            var encoderKind = selectedEncoder.Kind;
            // NvidiaH264 is swapped for Media Foundation H.264 in Region mode or with the
            // WindowsGraphicsCapture or NativeBitBlt backend, while Auto and CompatibilityGdi keep
            // it. The swap also changes the visible selection. If no usable Media Foundation entry
            // exists, the start is refused.
            if (encoderKind == VideoEncoderKind.NvidiaH264 &&
                (mode == CaptureMode.Region || _settings.CaptureBackendPreference is CaptureBackendPreference.WindowsGraphicsCapture or CaptureBackendPreference.NativeBitBlt))
            {
                if (!TrySelectMediaFoundationH264())
                {
                    throw new InvalidOperationException(
                        "Direct NVENC cannot use this capture mode/backend and Media Foundation H.264 is unavailable. Choose Full Desktop/Monitor/Window with Auto/WGC, or install/enable Windows H.264 Media Foundation support.");
                }
                encoderKind = VideoEncoderKind.MediaFoundationH264;
            }
            _settings.VideoEncoder = encoderKind;
        }
        var selected = cboSource.SelectedItem as CaptureSourceInfo;
        // Each mode sets the rectangle, display name and both native handles. It zeroes the
        // handles it does not use, so an earlier window or monitor handle does not carry over.
        switch (mode)
        {
            case CaptureMode.VirtualDesktop:
                // Full desktop takes the whole virtual screen, which spans every monitor and can
                // start at negative coordinates.
                _settings.CaptureRectangle = SystemInformation.VirtualScreen;
                _settings.CaptureSourceName = "Virtual Desktop";
                _settings.CaptureWindowHandle = 0;
                _settings.CaptureMonitorHandle = 0;
                break;
            case CaptureMode.Monitor:
                if (selected is null) throw new InvalidOperationException("Please select a monitor.");
                _settings.CaptureRectangle = selected.Bounds;
                _settings.CaptureSourceName = selected.DisplayName;
                _settings.CaptureWindowHandle = 0;
                _settings.CaptureMonitorHandle = selected.NativeHandle;
                break;
            case CaptureMode.Window:
                if (selected is null || selected.NativeHandle == 0) throw new InvalidOperationException("Please select a window.");
                _settings.CaptureRectangle = selected.Bounds; _settings.CaptureSourceName = selected.DisplayName;
                _settings.CaptureWindowHandle = selected.NativeHandle; _settings.CaptureMonitorHandle = 0;
                break;
            case CaptureMode.Region:
                if (_selectedRegion.IsEmpty) throw new InvalidOperationException("Please click Select region... first.");
                _settings.CaptureRectangle = _selectedRegion;
                _settings.CaptureSourceName = $"Region {_selectedRegion.Width}×{_selectedRegion.Height}";
                _settings.CaptureWindowHandle = 0; _settings.CaptureMonitorHandle = 0;
                break;
        }
        _store.Save(_settings);
    }

    /// <summary>
    /// These fall back to VirtualDesktop and Auto when nothing is selected.
    /// </summary>
    private CaptureMode SelectedMode => cboCaptureMode.SelectedItem is CaptureModeItem item ? item.Mode : CaptureMode.VirtualDesktop;
    private CaptureBackendPreference SelectedCaptureBackend => cboCaptureEngine.SelectedItem is CaptureBackendItem item ? item.Preference : CaptureBackendPreference.Auto;

    /// <summary>
    /// Rebuilds the source list for the selected mode, then reselects the saved source by display
    /// name, or in Window mode by window handle, falling back to the first entry. Region mode lists
    /// only the picked region, or nothing if none was picked. The list stays disabled in that mode,
    /// so the region comes only from the selector.
    /// </summary>
    private void RefreshSources()
    {
        var mode = SelectedMode;
        cboSource.BeginUpdate();
        try
        {
            cboSource.Items.Clear();
            switch (mode)
            {
                case CaptureMode.VirtualDesktop:
                case CaptureMode.Monitor:
                    // GetMonitors results are filtered by each entry's Mode: Full desktop lists
                    // entries tagged VirtualDesktop, and Monitor lists entries tagged Monitor.
                    foreach (var item in _captureSources.GetMonitors().Where(x => mode == CaptureMode.VirtualDesktop ? x.Mode == CaptureMode.VirtualDesktop : x.Mode == CaptureMode.Monitor))
                        cboSource.Items.Add(item);
                    break;
                case CaptureMode.Window:
                    foreach (var item in _captureSources.GetWindows()) cboSource.Items.Add(item);
                    break;
                case CaptureMode.Region:
                    if (!_selectedRegion.IsEmpty)
                        cboSource.Items.Add(new CaptureSourceInfo { Mode = CaptureMode.Region, Bounds = _selectedRegion, DisplayName = $"Region {_selectedRegion.X},{_selectedRegion.Y}  {_selectedRegion.Width}×{_selectedRegion.Height}" });
                    break;
            }
            if (cboSource.Items.Count > 0)
            {
                var selected = -1;
                for (var i = 0; i < cboSource.Items.Count; i++)
                {
                    var item = (CaptureSourceInfo)cboSource.Items[i];
                    // Matching by handle finds the saved window even when its display name
                    // differs; the first hit wins.
                    if (item.DisplayName == _settings.CaptureSourceName || (mode == CaptureMode.Window && item.NativeHandle == _settings.CaptureWindowHandle)) { selected = i; break; }
                }
                cboSource.SelectedIndex = selected >= 0 ? selected : 0;
            }
        }
        finally { cboSource.EndUpdate(); }
        cboSource.Enabled = mode != CaptureMode.Region;
        btnSelectRegion.Enabled = mode == CaptureMode.Region && _recorder.State == RecorderState.Idle;
        btnRefreshSources.Enabled = mode != CaptureMode.Region && _recorder.State == RecorderState.Idle;
        UpdateSourceStatus();
    }

    /// <summary>
    /// Describes the capture path for the selected backend and mode, then adds the source size and
    /// the platform summary. For example, Auto with Monitor or Window reads "Auto WGC→native
    /// fallback", and Auto with desktop or region reads "Auto BitBlt→GDI".
    /// </summary>
    private void UpdateSourceStatus()
    {
        var engine = SelectedCaptureBackend switch
        {
            CaptureBackendPreference.WindowsGraphicsCapture => "Windows Graphics Capture / D3D11",
            CaptureBackendPreference.NativeBitBlt => SelectedMode == CaptureMode.Window ? "Native Window / PrintWindow" : "Native BitBlt only",
            CaptureBackendPreference.CompatibilityGdi => SelectedMode == CaptureMode.Window ? "Native Window / PrintWindow" : "Compatibility GDI only",
            _ => SelectedMode is CaptureMode.Monitor or CaptureMode.Window ? "Auto WGC→native fallback" : "Auto BitBlt→GDI"
        };
        if (SelectedMode == CaptureMode.Region && !_selectedRegion.IsEmpty)
        {
            lblBackend.Text = $"Source: region {_selectedRegion.Width}×{_selectedRegion.Height} • {engine} • {_capturePlatform.Summary}";
            return;
        }
        if (cboSource.SelectedItem is CaptureSourceInfo info)
            lblBackend.Text = $"Source: {info.Bounds.Width}×{info.Bounds.Height} • {engine} • {_capturePlatform.Summary}";
        else
            lblBackend.Text = "Capture backend: idle • " + _capturePlatform.Summary;
    }

    private void btnRecord_Click(object sender, EventArgs e)
    {
        // Settings are validated and saved before Start. If ReadSettingsFromUi throws, Start is
        // not reached, and any exception is shown as a message.
        try { ReadSettingsFromUi(); _recorder.Start(_settings); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cannot start recording", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Toggles between Pause and Resume from the current state; ApplyState enables this button only
    /// in Recording or Paused.
    /// </summary>
    private void btnPause_Click(object sender, EventArgs e)
    {
        if (_recorder.State == RecorderState.Paused) _recorder.Resume();
        else _recorder.Pause();
    }

    /// <summary>
    /// Ignores Idle and Stopping, so a second click or hotkey cannot start another finalize. The
    /// buttons are disabled and the status is set first, then RequestStopNow signals the recorder.
    /// Task.Yield lets queued UI messages run, so the new status can paint before the finalize wait
    /// starts.
    /// </summary>
    private async void btnStop_Click(object sender, EventArgs e)
    {
        if (_recorder.State is RecorderState.Idle or RecorderState.Stopping) return;

        lblStatus.Text = "STOP received • finalizing...";
        btnStop.Enabled = false;
        btnPause.Enabled = false;

        _recorder.RequestStopNow("Stopped by user");
        await Task.Yield();
        await StopRecordingAsync(autoStopped: false);
    }

    /// <summary>
    /// Runs the recorder's StopAsync on the thread pool so the UI stays responsive, then reports
    /// the result. The folder and check box values are read before the await. The continuation
    /// resumes on the UI thread, which is where the labels and dialogs are updated.
    /// </summary>
    private async Task StopRecordingAsync(bool autoStopped)
    {
        var output = _settings.OutputDirectory;
        var openFolder = chkOpenFolder.Checked;

        try
        {
            // An automatic stop passes the recorder's own LastStopReason back; a user stop passes
            // the fixed text.
            await Task.Run(() => _recorder.StopAsync(autoStopped ? _recorder.LastStopReason : "Stopped by user"));
        }
        catch (Exception ex)
        {
            // If finalizing throws, the error is shown and the method returns without opening
            // anything.
            lblStatus.Text = "Stop/finalize failed • recovery files kept";
            MessageBox.Show(this, ex.Message, "Stop/finalize error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // On success, the finished file is selected in Explorer. On failure, the recorder's
        // message is shown and only the folder is opened, since there is no finished file to
        // select.
        if (_recorder.LastFinalizeSucceeded)
        {
            lblStatus.Text = "Video ready • " + Path.GetFileName(_recorder.CurrentFile);
            if (openFolder &&
                !string.IsNullOrWhiteSpace(_recorder.CurrentFile) &&
                File.Exists(_recorder.CurrentFile))
            {
                try
                {
                    // A failure to launch Explorer is ignored; the recording is already finished
                    // by this point.
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_recorder.CurrentFile}\"") { UseShellExecute = true });
                }
                catch
                {
                }
            }
        }
        else
        {
            lblStatus.Text = "Recording recovery required";
            MessageBox.Show(
                this,
                _recorder.LastFinalizeMessage +
                "\n\nDo not rename/open the .partial file as the finished video. The temporary files were kept for recovery.",
                "Video was not finalized",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            if (openFolder && Directory.Exists(output))
            {
                try
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", output) { UseShellExecute = true });
                }
                catch
                {
                }
            }
        }
    }

    private void btnBrowse_Click(object sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog { SelectedPath = txtOutput.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            txtOutput.Text = dialog.SelectedPath;
            // The recovery scan follows the chosen folder, so a newly chosen folder is rescanned
            // at once.
            UpdateRecoveryStatus();
        }
    }

    /// <summary>
    /// Takes a single PNG through the same path as recording. Settings are validated and saved, a
    /// capture backend is built for the resolved area, and one frame is grabbed with or without the
    /// cursor and written to a timestamped file in the output folder. The using declarations
    /// dispose the backend and the bitmap when the try block exits, including on failure.
    /// </summary>
    private void btnScreenshot_Click(object sender, EventArgs e)
    {
        try
        {
            ReadSettingsFromUi();
            Directory.CreateDirectory(_settings.OutputDirectory);
            using var backend = CaptureBackendFactory.Create(_settings);
            var area = RecorderEngine.ResolveCaptureArea(_settings);
            backend.Initialize(area);
            using var bitmap = backend.CaptureFrame(_settings.ShowCursor);
            var file = Path.Combine(_settings.OutputDirectory, $"MTSHOT_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            lblStatus.Text = "Saved: " + Path.GetFileName(file);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Screenshot failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void btnRefreshSources_Click(object sender, EventArgs e) => RefreshSources();
    private void btnSelectRegion_Click(object sender, EventArgs e) => SelectRegionInteractively();

    /// <summary>
    /// Hides this window while the selector is open and shows it again afterwards only if it was
    /// visible and the app is not in tray mode. A cancelled selector keeps the previous region. The
    /// chosen region goes into _settings in memory and is saved by the next ReadSettingsFromUi.
    /// </summary>
    private void SelectRegionInteractively()
    {
        var wasVisible = Visible;
        Hide();
        try
        {
            using var selector = new RegionSelectorForm();
            if (selector.ShowDialog() == DialogResult.OK)
            {
                _selectedRegion = selector.SelectedRegion;
                _settings.CaptureRectangle = _selectedRegion;
                _settings.CaptureSourceName = $"Region {_selectedRegion.Width}×{_selectedRegion.Height}";
                RefreshSources();
                UpdateSourceStatus();
            }
        }
        finally
        {
            if (_uiPresentation != UiPresentationMode.Hidden && wasVisible)
            {
                Show();
                Activate();
            }
        }
    }

    /// <summary>
    /// Opens the window picker over the current window list. If nothing is picked it returns, and
    /// the finally block still restores this form. A picked window is selected in the source list,
    /// and added first if no entry has its handle.
    /// </summary>
    private void SelectWindowInteractively()
    {
        var windows = _captureSources.GetWindows();
        if (windows.Count == 0)
        {
            MessageBox.Show(this, "No selectable windows were found.", "Window capture", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var wasVisible = Visible;
        Hide();
        try
        {
            using var selector = new WindowTargetSelectorForm(windows);
            if (selector.ShowDialog() != DialogResult.OK || selector.SelectedWindow is null) return;
            var window = selector.SelectedWindow;
            var existingIndex = -1;
            for (var i = 0; i < cboSource.Items.Count; i++)
            {
                if (cboSource.Items[i] is CaptureSourceInfo source && source.NativeHandle == window.NativeHandle)
                {
                    existingIndex = i;
                    break;
                }
            }

            if (existingIndex >= 0)
            {
                cboSource.SelectedIndex = existingIndex;
            }
            else
            {
                cboSource.Items.Add(window);
                cboSource.SelectedItem = window;
            }

            _settings.CaptureWindowHandle = window.NativeHandle;
            _settings.CaptureRectangle = window.Bounds;
            _settings.CaptureSourceName = window.DisplayName;
            UpdateSourceStatus();
        }
        finally
        {
            if (_uiPresentation != UiPresentationMode.Hidden && wasVisible)
            {
                Show();
                Activate();
            }
        }
    }

    /// <summary>
    /// Rebuilds the sources for the new mode. Once startup is done and the recorder is Idle, it
    /// also opens the region or window picker. BeginInvoke defers the picker until the combo has
    /// finished its selection change, and the state is checked again when the picker is about to
    /// open.
    /// </summary>
    private void cboCaptureMode_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (!IsHandleCreated) return;
        RefreshSources();

        if (!_captureModeActionReady || _recorder.State != RecorderState.Idle)
            return;

        BeginInvoke(new Action(() =>
        {
            if (_recorder.State != RecorderState.Idle)
                return;

            if (SelectedMode == CaptureMode.Region)
            {
                SelectRegionInteractively();
                return;
            }

            if (SelectedMode == CaptureMode.Window)
                SelectWindowInteractively();
        }));
    }
    private void cboSource_SelectedIndexChanged(object? sender, EventArgs e) => UpdateSourceStatus();
    private void cboCaptureEngine_SelectedIndexChanged(object? sender, EventArgs e) => UpdateSourceStatus();

    /// <summary>
    /// Reads the recorder's counters directly. The backend line shows live backend, encoder and
    /// audio names only while Recording or Paused; otherwise UpdateSourceStatus sets it.
    /// </summary>
    private void uiTimer_Tick(object sender, EventArgs e)
    {
        lblTimer.Text = _recorder.Elapsed.ToString(@"hh\:mm\:ss");
        _miniForm?.SetTimer(_recorder.Elapsed);
        lblStats.Text = $"Captured: {_recorder.CapturedFrames:N0}   Encoded: {_recorder.EncodedFrames:N0}   Dropped: {_recorder.DroppedFrames:N0}   Queue: {_recorder.EncoderQueueDepth}/{_settings.EncoderQueueCapacity}   GPUQ: {_recorder.GpuFramesQueued:N0}   NV12: {_recorder.GpuNv12ConvertedFrames:N0}   CPU<-GPU: {_recorder.CpuFramesMaterializedFromGpu:N0}   Capture: {_recorder.AverageCaptureMilliseconds:0.0} ms avg / {_recorder.MaximumCaptureMilliseconds:0.0} max   Fallback: {_recorder.CaptureFallbackCount}";
        if (_recorder.State is RecorderState.Recording or RecorderState.Paused)
            lblBackend.Text = $"Backend: {_recorder.CaptureBackendName} • Encoder: {_recorder.EncoderName} • Audio: {BuildAudioStatus()} • {_settings.CaptureSourceName}";
    }

    /// <summary>
    /// Joins the active audio sources with " + ", or returns "off" when neither is active.
    /// </summary>
    private string BuildAudioStatus()
    {
        var parts = new List<string>(2);
        if (_recorder.SystemAudioActive) parts.Add("SYSTEM/WASAPI");
        if (_recorder.MicrophoneActive) parts.Add("MIC/WinMM");
        return parts.Count == 0 ? "off" : string.Join(" + ", parts);
    }

    /// <summary>
    /// Scans the folder currently typed in the box, even if it has not been saved yet. Recovery is
    /// enabled only while Idle with at least one candidate.
    /// </summary>
    private void UpdateRecoveryStatus()
    {
        var folder = txtOutput.Text.Trim();
        var candidates = _recovery.Scan(folder);
        lblRecovery.Text = candidates.Count == 0
            ? "Crash recovery: no interrupted MJPEG AVI sessions found"
            : $"Crash recovery: {candidates.Count} interrupted session(s) can be repaired";
        btnRecovery.Enabled = _recorder.State == RecorderState.Idle && candidates.Count > 0;
    }

    /// <summary>
    /// Rescans at click time, because files may have changed since the last status update. It asks
    /// for confirmation with the total size in MiB (bytes ÷ 1024 ÷ 1024), recovers each candidate
    /// and reports the counts, listing up to five failures by file name.
    /// </summary>
    private void btnRecovery_Click(object? sender, EventArgs e)
    {
        if (_recorder.State != RecorderState.Idle) return;
        var folder = txtOutput.Text.Trim();
        var candidates = _recovery.Scan(folder);
        if (candidates.Count == 0)
        {
            UpdateRecoveryStatus();
            return;
        }

        var totalSize = candidates.Sum(x => x.Bytes) / 1024d / 1024d;
        var answer = MessageBox.Show(this,
            $"Found {candidates.Count} interrupted MJPEG AVI recording(s) ({totalSize:N1} MB).\n\n" +
            "MT Screen Recorder will keep every complete JPEG frame, discard only an incomplete trailing frame, rebuild the AVI index/header, and rename .avi.partial to .avi.\n\n" +
            "Recover now?",
            "Crash Recovery",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return;

        // Recovery runs on the UI thread, so the window does not respond until every candidate has
        // been processed.
        var results = candidates.Select(_recovery.Recover).ToArray();
        var ok = results.Count(x => x.Success);
        var bad = results.Length - ok;
        var frames = results.Where(x => x.Success).Sum(x => x.FrameCount);
        var details = string.Join(Environment.NewLine, results.Where(x => !x.Success).Take(5).Select(x => "• " + Path.GetFileName(x.Candidate.PartialFile) + ": " + x.Message));
        MessageBox.Show(this,
            $"Recovered: {ok} file(s), {frames:N0} complete frames.\nFailed: {bad}." + (details.Length == 0 ? "" : "\n\n" + details),
            "Crash Recovery",
            MessageBoxButtons.OK,
            bad == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        UpdateRecoveryStatus();
    }

    /// <summary>
    /// Sets the status text and control enabling for a recorder state. Settings controls are
    /// editable only in Idle. Stop stays enabled in Faulted as well as Recording and Paused, which
    /// lets a faulted session still go through btnStop_Click. The audio check boxes are enabled
    /// only for custom mode, index 4.
    /// </summary>
    private void ApplyState(RecorderState s)
    {
        lblStatus.Text = s switch
        {
            RecorderState.Recording => "Recording • " + Path.GetFileName(_recorder.CurrentFile),
            RecorderState.Paused => "Paused",
            RecorderState.Stopping => "Finalizing recording...",
            RecorderState.Faulted => "Faulted",
            _ => "Ready"
        };
        btnRecord.Enabled = s == RecorderState.Idle;
        btnPause.Enabled = s is RecorderState.Recording or RecorderState.Paused;
        btnStop.Enabled = s is RecorderState.Recording or RecorderState.Paused or RecorderState.Faulted;
        btnPause.Text = s == RecorderState.Paused ? "Resume" : "Pause";
        var isRecordingState = s is RecorderState.Recording or RecorderState.Paused;
        trayRecordItem.Text = isRecordingState ? "Stop recording" : "Start recording";
        _miniForm?.SetRecordingActive(isRecordingState);
        var editable = s == RecorderState.Idle;
        cboCaptureMode.Enabled = editable;
        cboCaptureEngine.Enabled = editable && SelectedMode != CaptureMode.Window;
        cboSource.Enabled = editable && SelectedMode != CaptureMode.Region;
        btnRefreshSources.Enabled = editable && SelectedMode != CaptureMode.Region;
        btnSelectRegion.Enabled = editable && SelectedMode == CaptureMode.Region;
        numFps.Enabled = editable;
        numQuality.Enabled = editable && cboEncoder.SelectedItem is EncoderCapability encoder && encoder.Kind == VideoEncoderKind.BuiltInMjpeg;
        cboEncoder.Enabled = editable;
        numAutoStop.Enabled = editable;
        chkMicrophone.Enabled = editable && cboAudioMode.SelectedIndex == 4;
        chkSystemAudio.Enabled = editable && cboAudioMode.SelectedIndex == 4;
        cboAudioMode.Enabled = editable;
        chkKeepSeparateAudio.Enabled = editable;
        numMinDisk.Enabled = editable;
        chkBuildMix.Enabled = editable;
        numSystemGain.Enabled = editable;
        numMicGain.Enabled = editable;
        numQueue.Enabled = editable;
        var isMediaFoundation = editable &&
            cboEncoder.SelectedItem is EncoderCapability mediaFoundation &&
            mediaFoundation.Kind == VideoEncoderKind.MediaFoundationH264;
        var isNvenc = editable &&
            cboEncoder.SelectedItem is EncoderCapability nvencEncoder &&
            nvencEncoder.Kind == VideoEncoderKind.NvidiaH264;
        cboNvPreset.Enabled = isNvenc;
        cboNvRate.Enabled = isNvenc;
        cboNvProfile.Enabled = isNvenc;
        cboNvUsage.Enabled = isNvenc;
        numNvMaxBitrate.Enabled = isNvenc && cboNvRate.SelectedItem is Models.NvencRateControl rc && rc == Models.NvencRateControl.Vbr;
        numNvQp.Enabled = isNvenc && cboNvRate.SelectedItem is Models.NvencRateControl qp && qp == Models.NvencRateControl.ConstQp;
        numNvGop.Enabled = isNvenc;
        numBitrate.Enabled = (isMediaFoundation || isNvenc);
        chkMuxAudio.Enabled = isMediaFoundation || isNvenc;
        numAacBitrate.Enabled = (isMediaFoundation || isNvenc) && chkMuxAudio.Checked;
        btnRecovery.Enabled = editable;
        // On returning to Idle, the source line is refreshed, replacing the live backend text from
        // the timer, and the folder is rescanned for recoverable files.
        if (editable)
        {
            UpdateSourceStatus();
            UpdateRecoveryStatus();
        }
    }

    /// <summary>
    /// A user close while _allowExit is false is cancelled and turned into hide-to-tray. Any other
    /// close saves the window position and, when Idle, the validated settings; exceptions are
    /// swallowed so closing continues, although an exception from ReadSettingsFromUi also skips the
    /// save after it. The tray icon, mini window, hotkeys and recorder are then released.
    /// </summary>
    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        try
        {
            SavePresentationPosition();
            if (_recorder.State == RecorderState.Idle) ReadSettingsFromUi();
            _store.Save(_settings);
        }
        catch { }

        trayIcon.Visible = false;
        _miniForm?.Dispose();
        _hotkeys?.Dispose();
        _recorder.Dispose();
    }

    private void btnAbout_Click(object? sender, EventArgs e)
    {
        using var about = new AboutForm();
        about.ShowDialog(this);
    }

    private void btnMini_Click(object? sender, EventArgs e)
    {
        EnterMiniMode();
    }

    private void btnHide_Click(object? sender, EventArgs e)
    {
        HideToTray();
    }

    /// <summary>
    /// Shared by the mini window and the tray item. It starts from Idle, stops from Recording or
    /// Paused, and does nothing while Stopping or Faulted.
    /// </summary>
    private void ToggleRecordingFromMini()
    {
        if (_recorder.State == RecorderState.Idle)
            btnRecord_Click(this, EventArgs.Empty);
        else if (_recorder.State is RecorderState.Recording or RecorderState.Paused)
            btnStop_Click(this, EventArgs.Empty);
    }

    private void trayOpenItem_Click(object? sender, EventArgs e)
    {
        ShowFullMode();
    }

    private void trayMiniItem_Click(object? sender, EventArgs e)
    {
        EnterMiniMode();
    }

    private void trayRecordItem_Click(object? sender, EventArgs e)
    {
        ToggleRecordingFromMini();
    }

    private void trayScreenshotItem_Click(object? sender, EventArgs e)
    {
        // Screenshots from the tray are taken only while Idle, as with the hotkey.
        if (_recorder.State == RecorderState.Idle)
            btnScreenshot_Click(sender!, e);
    }

    private void trayIcon_DoubleClick(object? sender, EventArgs e)
    {
        ShowFullMode();
    }

    private void trayExitItem_Click(object? sender, EventArgs e)
    {
        // Setting _allowExit first lets FormClosing proceed instead of hiding to the tray.
        _allowExit = true;
        Close();
    }

    /// <summary>
    /// Saves the mini position, hides the mini window and restores the last full bounds if they
    /// meet the 680×440 minimum; otherwise it uses 760×500.
    /// </summary>
    private void ShowFullMode()
    {
        SavePresentationPosition();
        _uiPresentation = UiPresentationMode.Full;
        _miniForm?.Hide();
        TopMost = false;
        ShowInTaskbar = true;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(680, 440);
        if (_fullBounds.Width >= 680 && _fullBounds.Height >= 440)
            Bounds = _fullBounds;
        else
            Size = new Size(760, 500);
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    /// <summary>
    /// Remembers the full bounds if the window is visible in normal state, then hides it. The mini
    /// window goes to its saved position clamped to the virtual screen, or to the top-right of the
    /// primary working area with a 16-pixel margin; int.MinValue in either coordinate means no
    /// saved position. With a 1920×1040 working area at 0,0 and a 300-wide mini window, it lands at
    /// 1604,16.
    /// </summary>
    private void EnterMiniMode()
    {
        if (Visible && WindowState == FormWindowState.Normal)
            _fullBounds = Bounds;

        _uiPresentation = UiPresentationMode.Mini;
        Hide();
        ShowInTaskbar = false;
        if (_miniForm is null || _miniForm.IsDisposed) return;

        var size = _miniForm.Size;
        Point location;
        if (_settings.MiniWindowX != int.MinValue && _settings.MiniWindowY != int.MinValue)
        {
            location = ClampToVirtualScreen(new Point(_settings.MiniWindowX, _settings.MiniWindowY), size);
        }
        else
        {
            var work = Screen.PrimaryScreen?.WorkingArea ?? SystemInformation.VirtualScreen;
            location = new Point(work.Right - size.Width - 16, work.Top + 16);
        }

        _miniForm.Location = location;
        _miniForm.SetTimer(_recorder.Elapsed);
        _miniForm.SetRecordingActive(_recorder.State is RecorderState.Recording or RecorderState.Paused);
        _miniForm.Show();
        _miniForm.Activate();
        _miniForm.BringToFront();
    }

    /// <summary>
    /// Hides both windows and leaves only the tray icon. The mode becomes Hidden, so the pickers do
    /// not bring the window back.
    /// </summary>
    private void HideToTray()
    {
        SavePresentationPosition();
        _uiPresentation = UiPresentationMode.Hidden;
        _miniForm?.Hide();
        TopMost = false;
        ShowInTaskbar = false;
        Hide();
        trayIcon.Visible = true;
    }

    /// <summary>
    /// Full mode keeps the bounds only in memory. Mini mode writes the mini position into the
    /// settings and saves at once, ignoring store errors. Hidden mode stores nothing.
    /// </summary>
    private void SavePresentationPosition()
    {
        if (_uiPresentation == UiPresentationMode.Full && Visible && WindowState == FormWindowState.Normal)
        {
            _fullBounds = Bounds;
            return;
        }

        if (_uiPresentation == UiPresentationMode.Mini &&
            _miniForm is { IsDisposed: false, Visible: true })
        {
            _settings.MiniWindowX = _miniForm.Left;
            _settings.MiniWindowY = _miniForm.Top;
            try { _store.Save(_settings); } catch { }
        }
    }

    /// <summary>
    /// Keeps a window of the given size inside the virtual screen. Math.Max keeps the upper bound
    /// from falling below the lower one when the window is larger than the screen, which would make
    /// Math.Clamp throw. With bounds 0 to 1920 and width 300, x 1800 becomes 1620 and x -50 becomes
    /// 0.
    /// </summary>
    private static Point ClampToVirtualScreen(Point location, Size size)
    {
        var bounds = SystemInformation.VirtualScreen;
        var x = Math.Clamp(location.X, bounds.Left, Math.Max(bounds.Left, bounds.Right - size.Width));
        var y = Math.Clamp(location.Y, bounds.Top, Math.Max(bounds.Top, bounds.Bottom - size.Height));
        return new Point(x, y);
    }

    private void btnEditor_Click(object? sender, EventArgs e)
    {
        // The editor opens modally, and only while Idle.
        if (_recorder.State != RecorderState.Idle)
        {
            MessageBox.Show(this, "Stop the recording before opening Video Editor.", "Video Editor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var editor = new VideoEditorForm();
        editor.ShowDialog(this);
    }

    protected override void Dispose(bool disposing)
    {
        // The components container owns the tray icon, the tray menu and the UI timer, so
        // disposing it releases them.
        if (disposing)
            components?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds and lays out all controls and wires most event handlers; the FPS, bitrate, quality
    /// and AAC value handlers are added later in the constructor. The ranges set here bound the
    /// clamps elsewhere: FPS 5–144, bitrate 1–200 Mbps, queue 1–120, AAC 96–192 in steps of 32,
    /// NVENC max 1–400, QP 0–51 and GOP 1–30 s. The tray icon is visible from the start, and the UI
    /// timer ticks every 250 ms once started.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        pnlHeader = new Panel();
        lblTitle = new Label();
        lblTimer = new Label();
        lblCaptureMode = new Label();
        cboCaptureMode = new ComboBox();
        btnRecord = new Button();
        btnPause = new Button();
        btnStop = new Button();
        btnScreenshot = new Button();
        btnEditor = new Button();
        btnMini = new Button();
        btnHide = new Button();
        btnAbout = new Button();
        pnlContent = new Panel();
        tabMain = new TabControl();
        tabCapture = new TabPage();
        lblStatus = new Label();
        lblStats = new Label();
        lblBackend = new Label();
        lblSource = new Label();
        cboSource = new ComboBox();
        btnRefreshSources = new Button();
        btnSelectRegion = new Button();
        lblCaptureEngine = new Label();
        cboCaptureEngine = new ComboBox();
        chkCursor = new CheckBox();
        tabVideoSettings = new TabPage();
        lblFps = new Label();
        numFps = new NumericUpDown();
        cboFpsMode = new ComboBox();
        lblQuality = new Label();
        numQuality = new NumericUpDown();
        lblEncoder = new Label();
        cboEncoder = new ComboBox();
        lblBitrate = new Label();
        numBitrate = new NumericUpDown();
        lblQueue = new Label();
        numQueue = new NumericUpDown();
        lblAutoStop = new Label();
        numAutoStop = new NumericUpDown();
        lblEncoderInfo = new Label();
        lblRecordingProfile = new Label();
        cboRecordingProfile = new ComboBox();
        lblSizeEstimate = new Label();
        tabAudioSettings = new TabPage();
        lblAudio = new Label();
        lblAudioMode = new Label();
        cboAudioMode = new ComboBox();
        chkKeepSeparateAudio = new CheckBox();
        chkSystemAudio = new CheckBox();
        chkMicrophone = new CheckBox();
        chkBuildMix = new CheckBox();
        lblSystemGain = new Label();
        numSystemGain = new NumericUpDown();
        lblMicGain = new Label();
        numMicGain = new NumericUpDown();
        chkMuxAudio = new CheckBox();
        lblAacBitrate = new Label();
        numAacBitrate = new NumericUpDown();
        tabOutputSettings = new TabPage();
        lblOutput = new Label();
        txtOutput = new TextBox();
        btnBrowse = new Button();
        chkOpenFolder = new CheckBox();
        lblMinDisk = new Label();
        numMinDisk = new NumericUpDown();
        lblHotkeys = new Label();
        lblRecovery = new Label();
        btnRecovery = new Button();
        tabAdvanced = new TabPage();
        lblNvUsage = new Label();
        cboNvUsage = new ComboBox();
        lblNvPreset = new Label();
        cboNvPreset = new ComboBox();
        lblNvRate = new Label();
        cboNvRate = new ComboBox();
        lblNvProfile = new Label();
        cboNvProfile = new ComboBox();
        lblNvMaxBitrate = new Label();
        numNvMaxBitrate = new NumericUpDown();
        lblNvQp = new Label();
        numNvQp = new NumericUpDown();
        lblNvGop = new Label();
        numNvGop = new NumericUpDown();
        trayMenu = new ContextMenuStrip(components);
        trayOpenItem = new ToolStripMenuItem();
        trayMiniItem = new ToolStripMenuItem();
        traySeparator1 = new ToolStripSeparator();
        trayRecordItem = new ToolStripMenuItem();
        trayScreenshotItem = new ToolStripMenuItem();
        traySeparator2 = new ToolStripSeparator();
        trayExitItem = new ToolStripMenuItem();
        trayIcon = new NotifyIcon(components);
        uiTimer = new System.Windows.Forms.Timer(components);
        pnlHeader.SuspendLayout();
        pnlContent.SuspendLayout();
        tabMain.SuspendLayout();
        tabCapture.SuspendLayout();
        tabVideoSettings.SuspendLayout();
        ((ISupportInitialize)numFps).BeginInit();
        ((ISupportInitialize)numQuality).BeginInit();
        ((ISupportInitialize)numBitrate).BeginInit();
        ((ISupportInitialize)numQueue).BeginInit();
        ((ISupportInitialize)numAutoStop).BeginInit();
        tabAudioSettings.SuspendLayout();
        ((ISupportInitialize)numSystemGain).BeginInit();
        ((ISupportInitialize)numMicGain).BeginInit();
        ((ISupportInitialize)numAacBitrate).BeginInit();
        tabOutputSettings.SuspendLayout();
        ((ISupportInitialize)numMinDisk).BeginInit();
        tabAdvanced.SuspendLayout();
        ((ISupportInitialize)numNvMaxBitrate).BeginInit();
        ((ISupportInitialize)numNvQp).BeginInit();
        ((ISupportInitialize)numNvGop).BeginInit();
        trayMenu.SuspendLayout();
        SuspendLayout();
        // pnlHeader
        pnlHeader.BackColor = Color.FromArgb(245, 246, 248);
        pnlHeader.Controls.Add(btnAbout);
        pnlHeader.Controls.Add(btnHide);
        pnlHeader.Controls.Add(btnMini);
        pnlHeader.Controls.Add(btnEditor);
        pnlHeader.Controls.Add(btnScreenshot);
        pnlHeader.Controls.Add(btnStop);
        pnlHeader.Controls.Add(btnPause);
        pnlHeader.Controls.Add(btnRecord);
        pnlHeader.Controls.Add(cboCaptureMode);
        pnlHeader.Controls.Add(lblCaptureMode);
        pnlHeader.Controls.Add(lblTimer);
        pnlHeader.Controls.Add(lblTitle);
        pnlHeader.Dock = DockStyle.Top;
        pnlHeader.Location = new Point(0, 0);
        pnlHeader.Name = "pnlHeader";
        pnlHeader.Size = new Size(760, 92);
        pnlHeader.TabIndex = 0;
        // lblTitle
        lblTitle.AutoSize = true;
        lblTitle.Font = new Font("Segoe UI Variable Display", 12F, FontStyle.Bold);
        lblTitle.Location = new Point(14, 12);
        lblTitle.Name = "lblTitle";
        lblTitle.Size = new Size(220, 21);
        lblTitle.TabIndex = 0;
        lblTitle.Text = "WelsaRix";
        // lblTimer
        lblTimer.AutoSize = true;
        lblTimer.Font = new Font("Segoe UI Variable Display", 12F, FontStyle.Bold);
        lblTimer.Location = new Point(250, 12);
        lblTimer.Name = "lblTimer";
        lblTimer.Size = new Size(72, 21);
        lblTimer.TabIndex = 1;
        lblTimer.Text = "00:00:00";
        // lblCaptureMode
        lblCaptureMode.AutoSize = true;
        lblCaptureMode.Location = new Point(14, 54);
        lblCaptureMode.Name = "lblCaptureMode";
        lblCaptureMode.Size = new Size(82, 15);
        lblCaptureMode.TabIndex = 2;
        lblCaptureMode.Text = "Capture mode";
        // cboCaptureMode
        cboCaptureMode.DropDownStyle = ComboBoxStyle.DropDownList;
        cboCaptureMode.FormattingEnabled = true;
        cboCaptureMode.Location = new Point(102, 49);
        cboCaptureMode.Name = "cboCaptureMode";
        cboCaptureMode.Size = new Size(128, 23);
        cboCaptureMode.TabIndex = 3;
        cboCaptureMode.SelectedIndexChanged += cboCaptureMode_SelectedIndexChanged;
        // btnRecord
        btnRecord.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        btnRecord.Location = new Point(238, 46);
        btnRecord.Name = "btnRecord";
        btnRecord.Size = new Size(68, 30);
        btnRecord.TabIndex = 4;
        btnRecord.Text = "● REC";
        btnRecord.UseVisualStyleBackColor = true;
        btnRecord.Click += btnRecord_Click;
        // btnPause
        btnPause.Enabled = false;
        btnPause.Location = new Point(312, 46);
        btnPause.Name = "btnPause";
        btnPause.Size = new Size(58, 30);
        btnPause.TabIndex = 5;
        btnPause.Text = "Pause";
        btnPause.UseVisualStyleBackColor = true;
        btnPause.Click += btnPause_Click;
        // btnStop
        btnStop.Enabled = false;
        btnStop.Location = new Point(376, 46);
        btnStop.Name = "btnStop";
        btnStop.Size = new Size(58, 30);
        btnStop.TabIndex = 6;
        btnStop.Text = "Stop";
        btnStop.UseVisualStyleBackColor = true;
        btnStop.Click += btnStop_Click;
        // btnScreenshot
        btnScreenshot.Location = new Point(440, 46);
        btnScreenshot.Name = "btnScreenshot";
        btnScreenshot.Size = new Size(82, 30);
        btnScreenshot.TabIndex = 7;
        btnScreenshot.Text = "Screenshot";
        btnScreenshot.UseVisualStyleBackColor = true;
        btnScreenshot.Click += btnScreenshot_Click;
        // btnEditor
        btnEditor.Location = new Point(528, 46);
        btnEditor.Name = "btnEditor";
        btnEditor.Size = new Size(62, 30);
        btnEditor.TabIndex = 8;
        btnEditor.Text = "Editor";
        btnEditor.UseVisualStyleBackColor = true;
        btnEditor.Click += btnEditor_Click;
        // btnMini
        btnMini.Location = new Point(590, 10);
        btnMini.Name = "btnMini";
        btnMini.Size = new Size(46, 27);
        btnMini.TabIndex = 9;
        btnMini.Text = "Mini";
        btnMini.UseVisualStyleBackColor = true;
        btnMini.Click += btnMini_Click;
        // btnHide
        btnHide.Location = new Point(642, 10);
        btnHide.Name = "btnHide";
        btnHide.Size = new Size(46, 27);
        btnHide.TabIndex = 10;
        btnHide.Text = "Hide";
        btnHide.UseVisualStyleBackColor = true;
        btnHide.Click += btnHide_Click;
        // btnAbout
        btnAbout.Location = new Point(694, 10);
        btnAbout.Name = "btnAbout";
        btnAbout.Size = new Size(46, 27);
        btnAbout.TabIndex = 11;
        btnAbout.Text = "About";
        btnAbout.UseVisualStyleBackColor = true;
        btnAbout.Click += btnAbout_Click;
        // pnlContent
        pnlContent.BackColor = Color.FromArgb(243, 243, 243);
        pnlContent.Controls.Add(tabMain);
        pnlContent.Dock = DockStyle.Fill;
        pnlContent.Location = new Point(0, 92);
        pnlContent.Name = "pnlContent";
        pnlContent.Padding = new Padding(6);
        pnlContent.Size = new Size(760, 408);
        pnlContent.TabIndex = 1;
        // tabMain
        tabMain.Controls.Add(tabCapture);
        tabMain.Controls.Add(tabVideoSettings);
        tabMain.Controls.Add(tabAudioSettings);
        tabMain.Controls.Add(tabOutputSettings);
        tabMain.Controls.Add(tabAdvanced);
        tabMain.Dock = DockStyle.Fill;
        tabMain.Font = new Font("Segoe UI Variable Text", 9F);
        tabMain.Location = new Point(6, 6);
        tabMain.Name = "tabMain";
        tabMain.Padding = new Point(12, 5);
        tabMain.SelectedIndex = 0;
        tabMain.Size = new Size(748, 396);
        tabMain.TabIndex = 0;
        // tabCapture
        tabCapture.AutoScroll = true;
        tabCapture.AutoScrollMinSize = new Size(860, 390);
        tabCapture.BackColor = Color.FromArgb(249, 249, 249);
        tabCapture.Controls.Add(chkCursor);
        tabCapture.Controls.Add(cboCaptureEngine);
        tabCapture.Controls.Add(lblCaptureEngine);
        tabCapture.Controls.Add(btnSelectRegion);
        tabCapture.Controls.Add(btnRefreshSources);
        tabCapture.Controls.Add(cboSource);
        tabCapture.Controls.Add(lblSource);
        tabCapture.Controls.Add(lblBackend);
        tabCapture.Controls.Add(lblStats);
        tabCapture.Controls.Add(lblStatus);
        tabCapture.Location = new Point(4, 29);
        tabCapture.Name = "tabCapture";
        tabCapture.Padding = new Padding(18);
        tabCapture.Size = new Size(740, 363);
        tabCapture.TabIndex = 0;
        tabCapture.Text = "Capture";
        // lblStatus
        lblStatus.AutoSize = true;
        lblStatus.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
        lblStatus.Location = new Point(22, 20);
        lblStatus.Name = "lblStatus";
        lblStatus.Size = new Size(70, 28);
        lblStatus.TabIndex = 0;
        lblStatus.Text = "Ready";
        // lblStats
        lblStats.AutoSize = true;
        lblStats.Location = new Point(24, 55);
        lblStats.Name = "lblStats";
        lblStats.Size = new Size(120, 15);
        lblStats.TabIndex = 1;
        lblStats.Text = "Frames: 0   Dropped: 0";
        // lblBackend
        lblBackend.AutoSize = true;
        lblBackend.Location = new Point(24, 82);
        lblBackend.Name = "lblBackend";
        lblBackend.Size = new Size(116, 15);
        lblBackend.TabIndex = 2;
        lblBackend.Text = "Capture backend: idle";
        // lblSource
        lblSource.AutoSize = true;
        lblSource.Location = new Point(24, 125);
        lblSource.Name = "lblSource";
        lblSource.Size = new Size(43, 15);
        lblSource.TabIndex = 3;
        lblSource.Text = "Source";
        // cboSource
        cboSource.DropDownStyle = ComboBoxStyle.DropDownList;
        cboSource.FormattingEnabled = true;
        cboSource.Location = new Point(24, 149);
        cboSource.Name = "cboSource";
        cboSource.Size = new Size(500, 23);
        cboSource.TabIndex = 4;
        cboSource.SelectedIndexChanged += cboSource_SelectedIndexChanged;
        // btnRefreshSources
        btnRefreshSources.Location = new Point(536, 147);
        btnRefreshSources.Name = "btnRefreshSources";
        btnRefreshSources.Size = new Size(80, 28);
        btnRefreshSources.TabIndex = 5;
        btnRefreshSources.Text = "Refresh";
        btnRefreshSources.UseVisualStyleBackColor = true;
        btnRefreshSources.Click += btnRefreshSources_Click;
        // btnSelectRegion
        btnSelectRegion.Location = new Point(624, 147);
        btnSelectRegion.Name = "btnSelectRegion";
        btnSelectRegion.Size = new Size(112, 28);
        btnSelectRegion.TabIndex = 6;
        btnSelectRegion.Text = "Select region...";
        btnSelectRegion.UseVisualStyleBackColor = true;
        btnSelectRegion.Click += btnSelectRegion_Click;
        // lblCaptureEngine
        lblCaptureEngine.AutoSize = true;
        lblCaptureEngine.Location = new Point(24, 205);
        lblCaptureEngine.Name = "lblCaptureEngine";
        lblCaptureEngine.Size = new Size(87, 15);
        lblCaptureEngine.TabIndex = 7;
        lblCaptureEngine.Text = "Capture engine";
        // cboCaptureEngine
        cboCaptureEngine.DropDownStyle = ComboBoxStyle.DropDownList;
        cboCaptureEngine.FormattingEnabled = true;
        cboCaptureEngine.Location = new Point(24, 229);
        cboCaptureEngine.Name = "cboCaptureEngine";
        cboCaptureEngine.Size = new Size(255, 23);
        cboCaptureEngine.TabIndex = 8;
        cboCaptureEngine.SelectedIndexChanged += cboCaptureEngine_SelectedIndexChanged;
        // chkCursor
        chkCursor.AutoSize = true;
        chkCursor.Checked = true;
        chkCursor.CheckState = CheckState.Checked;
        chkCursor.Location = new Point(310, 231);
        chkCursor.Name = "chkCursor";
        chkCursor.Size = new Size(137, 19);
        chkCursor.TabIndex = 9;
        chkCursor.Text = "Include mouse cursor";
        chkCursor.UseVisualStyleBackColor = true;
        // tabVideoSettings
        tabVideoSettings.AutoScroll = true;
        tabVideoSettings.AutoScrollMinSize = new Size(860, 390);
        tabVideoSettings.BackColor = Color.FromArgb(249, 249, 249);
        tabVideoSettings.Controls.Add(lblSizeEstimate);
        tabVideoSettings.Controls.Add(cboRecordingProfile);
        tabVideoSettings.Controls.Add(lblRecordingProfile);
        tabVideoSettings.Controls.Add(lblEncoderInfo);
        tabVideoSettings.Controls.Add(numAutoStop);
        tabVideoSettings.Controls.Add(lblAutoStop);
        tabVideoSettings.Controls.Add(numQueue);
        tabVideoSettings.Controls.Add(lblQueue);
        tabVideoSettings.Controls.Add(numBitrate);
        tabVideoSettings.Controls.Add(lblBitrate);
        tabVideoSettings.Controls.Add(cboEncoder);
        tabVideoSettings.Controls.Add(lblEncoder);
        tabVideoSettings.Controls.Add(numQuality);
        tabVideoSettings.Controls.Add(lblQuality);
        tabVideoSettings.Controls.Add(cboFpsMode);
        tabVideoSettings.Controls.Add(numFps);
        tabVideoSettings.Controls.Add(lblFps);
        tabVideoSettings.Location = new Point(4, 29);
        tabVideoSettings.Name = "tabVideoSettings";
        tabVideoSettings.Padding = new Padding(18);
        tabVideoSettings.Size = new Size(740, 363);
        tabVideoSettings.TabIndex = 1;
        tabVideoSettings.Text = "Video";
        // lblFps
        lblFps.AutoSize = true;
        lblFps.Location = new Point(24, 28);
        lblFps.Name = "lblFps";
        lblFps.Size = new Size(25, 15);
        lblFps.TabIndex = 0;
        lblFps.Text = "FPS";
        // numFps
        numFps.Location = new Point(24, 52);
        numFps.Maximum = 144;
        numFps.Minimum = 5;
        numFps.Name = "numFps";
        numFps.Size = new Size(110, 23);
        numFps.TabIndex = 1;
        numFps.Value = 30;
        // cboFpsMode
        cboFpsMode.DropDownStyle = ComboBoxStyle.DropDownList;
        cboFpsMode.FormattingEnabled = true;
        cboFpsMode.Items.AddRange(new object[] { "30 FPS - Standard", "60 FPS - Smooth", "90 FPS - High motion", "120 FPS - Gaming", "144 FPS - Maximum", "Custom" });
        cboFpsMode.Location = new Point(24, 80);
        cboFpsMode.Name = "cboFpsMode";
        cboFpsMode.Size = new Size(266, 23);
        cboFpsMode.TabIndex = 2;
        // lblQuality
        lblQuality.AutoSize = true;
        lblQuality.Location = new Point(180, 28);
        lblQuality.Name = "lblQuality";
        lblQuality.Size = new Size(84, 15);
        lblQuality.TabIndex = 2;
        lblQuality.Text = "MJPEG quality";
        // numQuality
        numQuality.Location = new Point(180, 52);
        numQuality.Maximum = 100;
        numQuality.Minimum = 10;
        numQuality.Name = "numQuality";
        numQuality.Size = new Size(110, 23);
        numQuality.TabIndex = 3;
        numQuality.Value = 72;
        // lblEncoder
        lblEncoder.AutoSize = true;
        lblEncoder.Location = new Point(330, 28);
        lblEncoder.Name = "lblEncoder";
        lblEncoder.Size = new Size(49, 15);
        lblEncoder.TabIndex = 4;
        lblEncoder.Text = "Encoder";
        // cboEncoder
        cboEncoder.DropDownStyle = ComboBoxStyle.DropDownList;
        cboEncoder.FormattingEnabled = true;
        cboEncoder.Location = new Point(330, 52);
        cboEncoder.Name = "cboEncoder";
        cboEncoder.Size = new Size(300, 23);
        cboEncoder.TabIndex = 5;
        cboEncoder.SelectedIndexChanged += cboEncoder_SelectedIndexChanged;
        // lblBitrate
        lblBitrate.AutoSize = true;
        lblBitrate.Location = new Point(24, 140);
        lblBitrate.Name = "lblBitrate";
        lblBitrate.Size = new Size(119, 15);
        lblBitrate.TabIndex = 6;
        lblBitrate.Text = "H.264 bitrate (Mbps)";
        // numBitrate
        numBitrate.Location = new Point(24, 164);
        numBitrate.Maximum = 200;
        numBitrate.Minimum = 1;
        numBitrate.Name = "numBitrate";
        numBitrate.Size = new Size(110, 23);
        numBitrate.TabIndex = 7;
        numBitrate.Value = 8;
        // lblQueue
        lblQueue.AutoSize = true;
        lblQueue.Location = new Point(180, 140);
        lblQueue.Name = "lblQueue";
        lblQueue.Size = new Size(130, 15);
        lblQueue.TabIndex = 8;
        lblQueue.Text = "Encoder queue (frames)";
        // numQueue
        numQueue.Location = new Point(180, 164);
        numQueue.Maximum = 120;
        numQueue.Minimum = 1;
        numQueue.Name = "numQueue";
        numQueue.Size = new Size(110, 23);
        numQueue.TabIndex = 9;
        numQueue.Value = 24;
        // lblAutoStop
        lblAutoStop.AutoSize = true;
        lblAutoStop.Location = new Point(330, 140);
        lblAutoStop.Name = "lblAutoStop";
        lblAutoStop.Size = new Size(153, 15);
        lblAutoStop.TabIndex = 10;
        lblAutoStop.Text = "Auto stop (minutes, 0 = off)";
        // numAutoStop
        numAutoStop.Location = new Point(330, 164);
        numAutoStop.Maximum = 1440;
        numAutoStop.Name = "numAutoStop";
        numAutoStop.Size = new Size(110, 23);
        numAutoStop.TabIndex = 11;
        // lblEncoderInfo
        lblEncoderInfo.AutoSize = true;
        lblEncoderInfo.Location = new Point(24, 255);
        lblEncoderInfo.MaximumSize = new Size(790, 80);
        lblEncoderInfo.Name = "lblEncoderInfo";
        lblEncoderInfo.Size = new Size(171, 15);
        lblEncoderInfo.TabIndex = 12;
        lblEncoderInfo.Text = "Encoder capability: scanning...";
        // lblRecordingProfile
        lblRecordingProfile.AutoSize = true;
        lblRecordingProfile.Location = new Point(24, 205);
        lblRecordingProfile.Name = "lblRecordingProfile";
        lblRecordingProfile.Size = new Size(99, 15);
        lblRecordingProfile.TabIndex = 13;
        lblRecordingProfile.Text = "Recording profile";
        // cboRecordingProfile
        cboRecordingProfile.DropDownStyle = ComboBoxStyle.DropDownList;
        cboRecordingProfile.FormattingEnabled = true;
        cboRecordingProfile.Items.AddRange(new object[] { "Compact", "Balanced", "High quality", "Custom" });
        cboRecordingProfile.Location = new Point(140, 201);
        cboRecordingProfile.Name = "cboRecordingProfile";
        cboRecordingProfile.Size = new Size(150, 23);
        cboRecordingProfile.TabIndex = 14;
        cboRecordingProfile.SelectedIndexChanged += cboRecordingProfile_SelectedIndexChanged;
        // lblSizeEstimate
        lblSizeEstimate.AutoSize = true;
        lblSizeEstimate.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblSizeEstimate.Location = new Point(330, 205);
        lblSizeEstimate.MaximumSize = new Size(390, 40);
        lblSizeEstimate.Name = "lblSizeEstimate";
        lblSizeEstimate.Size = new Size(204, 15);
        lblSizeEstimate.TabIndex = 15;
        lblSizeEstimate.Text = "Estimated size: calculating...";
        // tabAudioSettings
        tabAudioSettings.AutoScroll = true;
        tabAudioSettings.AutoScrollMinSize = new Size(860, 390);
        tabAudioSettings.BackColor = Color.FromArgb(249, 249, 249);
        tabAudioSettings.Controls.Add(chkKeepSeparateAudio);
        tabAudioSettings.Controls.Add(cboAudioMode);
        tabAudioSettings.Controls.Add(lblAudioMode);
        tabAudioSettings.Controls.Add(numAacBitrate);
        tabAudioSettings.Controls.Add(lblAacBitrate);
        tabAudioSettings.Controls.Add(chkMuxAudio);
        tabAudioSettings.Controls.Add(numMicGain);
        tabAudioSettings.Controls.Add(lblMicGain);
        tabAudioSettings.Controls.Add(numSystemGain);
        tabAudioSettings.Controls.Add(lblSystemGain);
        tabAudioSettings.Controls.Add(chkBuildMix);
        tabAudioSettings.Controls.Add(chkMicrophone);
        tabAudioSettings.Controls.Add(chkSystemAudio);
        tabAudioSettings.Controls.Add(lblAudio);
        tabAudioSettings.Location = new Point(4, 29);
        tabAudioSettings.Name = "tabAudioSettings";
        tabAudioSettings.Padding = new Padding(18);
        tabAudioSettings.Size = new Size(740, 363);
        tabAudioSettings.TabIndex = 2;
        tabAudioSettings.Text = "Audio";
        // lblAudio
        lblAudio.AutoSize = true;
        lblAudio.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblAudio.Location = new Point(24, 22);
        lblAudio.Name = "lblAudio";
        lblAudio.Size = new Size(40, 15);
        lblAudio.TabIndex = 0;
        lblAudio.Text = "Audio";
        // lblAudioMode
        lblAudioMode.AutoSize = true;
        lblAudioMode.Location = new Point(24, 55);
        lblAudioMode.Name = "lblAudioMode";
        lblAudioMode.Size = new Size(90, 15);
        lblAudioMode.Text = "Chế độ ghi";
        // cboAudioMode
        cboAudioMode.DropDownStyle = ComboBoxStyle.DropDownList;
        cboAudioMode.FormattingEnabled = true;
        cboAudioMode.Items.AddRange(new object[] { "Hình + tiếng máy", "Hình + Microphone", "Hình + tiếng máy + Microphone", "Chỉ hình", "Tùy chỉnh" });
        cboAudioMode.Location = new Point(130, 51);
        cboAudioMode.Name = "cboAudioMode";
        cboAudioMode.Size = new Size(280, 23);
        cboAudioMode.SelectedIndexChanged += cboAudioMode_SelectedIndexChanged;
        // chkKeepSeparateAudio
        chkKeepSeparateAudio.AutoSize = true;
        chkKeepSeparateAudio.Location = new Point(430, 54);
        chkKeepSeparateAudio.Name = "chkKeepSeparateAudio";
        chkKeepSeparateAudio.Size = new Size(230, 19);
        chkKeepSeparateAudio.Text = "Giữ file âm thanh nguồn riêng";
        chkKeepSeparateAudio.UseVisualStyleBackColor = true;
        // chkSystemAudio
        chkSystemAudio.AutoSize = true;
        chkSystemAudio.Checked = true;
        chkSystemAudio.CheckState = CheckState.Checked;
        chkSystemAudio.Location = new Point(24, 120);
        chkSystemAudio.Name = "chkSystemAudio";
        chkSystemAudio.Size = new Size(327, 19);
        chkSystemAudio.TabIndex = 1;
        chkSystemAudio.Text = "Âm thanh máy tính";
        chkSystemAudio.UseVisualStyleBackColor = true;
        // chkMicrophone
        chkMicrophone.AutoSize = true;
        chkMicrophone.Location = new Point(230, 120);
        chkMicrophone.Name = "chkMicrophone";
        chkMicrophone.Size = new Size(235, 19);
        chkMicrophone.TabIndex = 2;
        chkMicrophone.Text = "Microphone";
        chkMicrophone.UseVisualStyleBackColor = true;
        // chkBuildMix
        chkBuildMix.AutoSize = true;
        chkBuildMix.Checked = true;
        chkBuildMix.CheckState = CheckState.Checked;
        chkBuildMix.Location = new Point(24, 153);
        chkBuildMix.Name = "chkBuildMix";
        chkBuildMix.Size = new Size(385, 19);
        chkBuildMix.TabIndex = 3;
        chkBuildMix.Text = "Tạo thêm file MIX.wav riêng";
        chkBuildMix.UseVisualStyleBackColor = true;
        // lblSystemGain
        lblSystemGain.AutoSize = true;
        lblSystemGain.Location = new Point(24, 205);
        lblSystemGain.Name = "lblSystemGain";
        lblSystemGain.Size = new Size(83, 15);
        lblSystemGain.TabIndex = 4;
        lblSystemGain.Text = "System gain %";
        // numSystemGain
        numSystemGain.Location = new Point(130, 201);
        numSystemGain.Maximum = 200;
        numSystemGain.Name = "numSystemGain";
        numSystemGain.Size = new Size(70, 23);
        numSystemGain.TabIndex = 5;
        numSystemGain.Value = 100;
        // lblMicGain
        lblMicGain.AutoSize = true;
        lblMicGain.Location = new Point(230, 205);
        lblMicGain.Name = "lblMicGain";
        lblMicGain.Size = new Size(65, 15);
        lblMicGain.TabIndex = 6;
        lblMicGain.Text = "Mic gain %";
        // numMicGain
        numMicGain.Location = new Point(310, 201);
        numMicGain.Maximum = 200;
        numMicGain.Name = "numMicGain";
        numMicGain.Size = new Size(70, 23);
        numMicGain.TabIndex = 7;
        numMicGain.Value = 100;
        // chkMuxAudio
        chkMuxAudio.AutoSize = true;
        chkMuxAudio.Checked = true;
        chkMuxAudio.CheckState = CheckState.Checked;
        chkMuxAudio.Location = new Point(24, 245);
        chkMuxAudio.Name = "chkMuxAudio";
        chkMuxAudio.Size = new Size(331, 19);
        chkMuxAudio.TabIndex = 8;
        chkMuxAudio.Text = "Gộp âm thanh vào file video MP4 (khuyến nghị)";
        chkMuxAudio.UseVisualStyleBackColor = true;
        chkMuxAudio.CheckedChanged += chkMuxAudio_CheckedChanged;
        // lblAacBitrate
        lblAacBitrate.AutoSize = true;
        lblAacBitrate.Location = new Point(24, 280);
        lblAacBitrate.Name = "lblAacBitrate";
        lblAacBitrate.Size = new Size(171, 15);
        lblAacBitrate.TabIndex = 9;
        lblAacBitrate.Text = "AAC kbps (96/128/160/192)";
        // numAacBitrate
        numAacBitrate.Increment = 32;
        numAacBitrate.Location = new Point(220, 276);
        numAacBitrate.Maximum = 192;
        numAacBitrate.Minimum = 96;
        numAacBitrate.Name = "numAacBitrate";
        numAacBitrate.Size = new Size(90, 23);
        numAacBitrate.TabIndex = 10;
        numAacBitrate.Value = 160;
        // tabOutputSettings
        tabOutputSettings.AutoScroll = true;
        tabOutputSettings.AutoScrollMinSize = new Size(860, 390);
        tabOutputSettings.BackColor = Color.FromArgb(249, 249, 249);
        tabOutputSettings.Controls.Add(btnRecovery);
        tabOutputSettings.Controls.Add(lblRecovery);
        tabOutputSettings.Controls.Add(lblHotkeys);
        tabOutputSettings.Controls.Add(numMinDisk);
        tabOutputSettings.Controls.Add(lblMinDisk);
        tabOutputSettings.Controls.Add(chkOpenFolder);
        tabOutputSettings.Controls.Add(btnBrowse);
        tabOutputSettings.Controls.Add(txtOutput);
        tabOutputSettings.Controls.Add(lblOutput);
        tabOutputSettings.Location = new Point(4, 29);
        tabOutputSettings.Name = "tabOutputSettings";
        tabOutputSettings.Padding = new Padding(18);
        tabOutputSettings.Size = new Size(740, 363);
        tabOutputSettings.TabIndex = 3;
        tabOutputSettings.Text = "Output";
        // lblOutput
        lblOutput.AutoSize = true;
        lblOutput.Location = new Point(24, 28);
        lblOutput.Name = "lblOutput";
        lblOutput.Size = new Size(80, 15);
        lblOutput.TabIndex = 0;
        lblOutput.Text = "Output folder";
        // txtOutput
        txtOutput.Location = new Point(24, 52);
        txtOutput.Name = "txtOutput";
        txtOutput.Size = new Size(650, 23);
        txtOutput.TabIndex = 1;
        // btnBrowse
        btnBrowse.Location = new Point(690, 50);
        btnBrowse.Name = "btnBrowse";
        btnBrowse.Size = new Size(90, 27);
        btnBrowse.TabIndex = 2;
        btnBrowse.Text = "Browse...";
        btnBrowse.UseVisualStyleBackColor = true;
        btnBrowse.Click += btnBrowse_Click;
        // chkOpenFolder
        chkOpenFolder.AutoSize = true;
        chkOpenFolder.Location = new Point(24, 100);
        chkOpenFolder.Name = "chkOpenFolder";
        chkOpenFolder.Size = new Size(189, 19);
        chkOpenFolder.TabIndex = 3;
        chkOpenFolder.Text = "Open output folder after Stop";
        chkOpenFolder.UseVisualStyleBackColor = true;
        // lblMinDisk
        lblMinDisk.AutoSize = true;
        lblMinDisk.Location = new Point(24, 148);
        lblMinDisk.Name = "lblMinDisk";
        lblMinDisk.Size = new Size(157, 15);
        lblMinDisk.TabIndex = 4;
        lblMinDisk.Text = "Stop if free disk below (MB)";
        // numMinDisk
        numMinDisk.Location = new Point(24, 172);
        numMinDisk.Maximum = 1048576;
        numMinDisk.Name = "numMinDisk";
        numMinDisk.Size = new Size(120, 23);
        numMinDisk.TabIndex = 5;
        numMinDisk.Value = 512;
        // lblHotkeys
        lblHotkeys.AutoSize = true;
        lblHotkeys.Location = new Point(24, 230);
        lblHotkeys.Name = "lblHotkeys";
        lblHotkeys.Size = new Size(319, 15);
        lblHotkeys.TabIndex = 6;
        lblHotkeys.Text = "Global hotkeys: F12 = Record/Stop   •   F11 = Screenshot";
        // lblRecovery
        lblRecovery.AutoSize = true;
        lblRecovery.Location = new Point(24, 275);
        lblRecovery.Name = "lblRecovery";
        lblRecovery.Size = new Size(142, 15);
        lblRecovery.TabIndex = 7;
        lblRecovery.Text = "Crash recovery: scanning...";
        // btnRecovery
        btnRecovery.Location = new Point(24, 305);
        btnRecovery.Name = "btnRecovery";
        btnRecovery.Size = new Size(190, 32);
        btnRecovery.TabIndex = 8;
        btnRecovery.Text = "Recover interrupted AVI...";
        btnRecovery.UseVisualStyleBackColor = true;
        btnRecovery.Click += btnRecovery_Click;
        // tabAdvanced
        tabAdvanced.AutoScroll = true;
        tabAdvanced.AutoScrollMinSize = new Size(860, 390);
        tabAdvanced.BackColor = Color.FromArgb(249, 249, 249);
        tabAdvanced.Controls.Add(numNvGop);
        tabAdvanced.Controls.Add(lblNvGop);
        tabAdvanced.Controls.Add(numNvQp);
        tabAdvanced.Controls.Add(lblNvQp);
        tabAdvanced.Controls.Add(numNvMaxBitrate);
        tabAdvanced.Controls.Add(lblNvMaxBitrate);
        tabAdvanced.Controls.Add(cboNvProfile);
        tabAdvanced.Controls.Add(lblNvProfile);
        tabAdvanced.Controls.Add(cboNvRate);
        tabAdvanced.Controls.Add(lblNvRate);
        tabAdvanced.Controls.Add(cboNvPreset);
        tabAdvanced.Controls.Add(lblNvPreset);
        tabAdvanced.Controls.Add(cboNvUsage);
        tabAdvanced.Controls.Add(lblNvUsage);
        tabAdvanced.Location = new Point(4, 29);
        tabAdvanced.Name = "tabAdvanced";
        tabAdvanced.Padding = new Padding(18);
        tabAdvanced.Size = new Size(740, 363);
        tabAdvanced.TabIndex = 4;
        tabAdvanced.Text = "Advanced";
        // lblNvUsage
        lblNvUsage.AutoSize = true;
        lblNvUsage.Location = new Point(24, 28);
        lblNvUsage.Name = "lblNvUsage";
        lblNvUsage.Size = new Size(115, 15);
        lblNvUsage.TabIndex = 0;
        lblNvUsage.Text = "NVENC mode/policy";
        // cboNvUsage
        cboNvUsage.DropDownStyle = ComboBoxStyle.DropDownList;
        cboNvUsage.FormattingEnabled = true;
        cboNvUsage.Location = new Point(24, 52);
        cboNvUsage.Name = "cboNvUsage";
        cboNvUsage.Size = new Size(135, 23);
        cboNvUsage.TabIndex = 1;
        // lblNvPreset
        lblNvPreset.AutoSize = true;
        lblNvPreset.Location = new Point(180, 28);
        lblNvPreset.Name = "lblNvPreset";
        lblNvPreset.Size = new Size(76, 15);
        lblNvPreset.TabIndex = 2;
        lblNvPreset.Text = "Preset P1-P7";
        // cboNvPreset
        cboNvPreset.DropDownStyle = ComboBoxStyle.DropDownList;
        cboNvPreset.FormattingEnabled = true;
        cboNvPreset.Location = new Point(180, 52);
        cboNvPreset.Name = "cboNvPreset";
        cboNvPreset.Size = new Size(110, 23);
        cboNvPreset.TabIndex = 3;
        // lblNvRate
        lblNvRate.AutoSize = true;
        lblNvRate.Location = new Point(320, 28);
        lblNvRate.Name = "lblNvRate";
        lblNvRate.Size = new Size(70, 15);
        lblNvRate.TabIndex = 4;
        lblNvRate.Text = "Rate control";
        // cboNvRate
        cboNvRate.DropDownStyle = ComboBoxStyle.DropDownList;
        cboNvRate.FormattingEnabled = true;
        cboNvRate.Location = new Point(320, 52);
        cboNvRate.Name = "cboNvRate";
        cboNvRate.Size = new Size(120, 23);
        cboNvRate.TabIndex = 5;
        cboNvRate.SelectedIndexChanged += cboNvRate_SelectedIndexChanged;
        // lblNvProfile
        lblNvProfile.AutoSize = true;
        lblNvProfile.Location = new Point(460, 28);
        lblNvProfile.Name = "lblNvProfile";
        lblNvProfile.Size = new Size(78, 15);
        lblNvProfile.TabIndex = 6;
        lblNvProfile.Text = "H.264 profile";
        // cboNvProfile
        cboNvProfile.DropDownStyle = ComboBoxStyle.DropDownList;
        cboNvProfile.FormattingEnabled = true;
        cboNvProfile.Location = new Point(460, 52);
        cboNvProfile.Name = "cboNvProfile";
        cboNvProfile.Size = new Size(120, 23);
        cboNvProfile.TabIndex = 7;
        // lblNvMaxBitrate
        lblNvMaxBitrate.AutoSize = true;
        lblNvMaxBitrate.Location = new Point(24, 115);
        lblNvMaxBitrate.Name = "lblNvMaxBitrate";
        lblNvMaxBitrate.Size = new Size(84, 15);
        lblNvMaxBitrate.TabIndex = 8;
        lblNvMaxBitrate.Text = "VBR max Mbps";
        // numNvMaxBitrate
        numNvMaxBitrate.Location = new Point(24, 139);
        numNvMaxBitrate.Maximum = 400;
        numNvMaxBitrate.Minimum = 1;
        numNvMaxBitrate.Name = "numNvMaxBitrate";
        numNvMaxBitrate.Size = new Size(90, 23);
        numNvMaxBitrate.TabIndex = 9;
        numNvMaxBitrate.Value = 20;
        // lblNvQp
        lblNvQp.AutoSize = true;
        lblNvQp.Location = new Point(160, 115);
        lblNvQp.Name = "lblNvQp";
        lblNvQp.Size = new Size(65, 15);
        lblNvQp.TabIndex = 10;
        lblNvQp.Text = "CQP (0-51)";
        // numNvQp
        numNvQp.Location = new Point(160, 139);
        numNvQp.Maximum = 51;
        numNvQp.Name = "numNvQp";
        numNvQp.Size = new Size(70, 23);
        numNvQp.TabIndex = 11;
        numNvQp.Value = 23;
        // lblNvGop
        lblNvGop.AutoSize = true;
        lblNvGop.Location = new Point(270, 115);
        lblNvGop.Name = "lblNvGop";
        lblNvGop.Size = new Size(50, 15);
        lblNvGop.TabIndex = 12;
        lblNvGop.Text = "GOP sec";
        // numNvGop
        numNvGop.Location = new Point(270, 139);
        numNvGop.Maximum = 30;
        numNvGop.Minimum = 1;
        numNvGop.Name = "numNvGop";
        numNvGop.Size = new Size(70, 23);
        numNvGop.TabIndex = 13;
        numNvGop.Value = 2;
        // trayMenu
        trayMenu.Items.AddRange(new ToolStripItem[] { trayOpenItem, trayMiniItem, traySeparator1, trayRecordItem, trayScreenshotItem, traySeparator2, trayExitItem });
        trayMenu.Name = "trayMenu";
        trayMenu.Size = new Size(212, 148);
        // trayOpenItem
        trayOpenItem.Name = "trayOpenItem";
        trayOpenItem.Size = new Size(211, 22);
        trayOpenItem.Text = "Open MT Screen Recorder";
        trayOpenItem.Click += trayOpenItem_Click;
        // trayMiniItem
        trayMiniItem.Name = "trayMiniItem";
        trayMiniItem.Size = new Size(211, 22);
        trayMiniItem.Text = "Mini floating mode";
        trayMiniItem.Click += trayMiniItem_Click;
        // trayRecordItem
        trayRecordItem.Name = "trayRecordItem";
        trayRecordItem.Size = new Size(211, 22);
        trayRecordItem.Text = "Start recording";
        trayRecordItem.Click += trayRecordItem_Click;
        // trayScreenshotItem
        trayScreenshotItem.Name = "trayScreenshotItem";
        trayScreenshotItem.Size = new Size(211, 22);
        trayScreenshotItem.Text = "Screenshot";
        trayScreenshotItem.Click += trayScreenshotItem_Click;
        // trayExitItem
        trayExitItem.Name = "trayExitItem";
        trayExitItem.Size = new Size(211, 22);
        trayExitItem.Text = "Exit";
        trayExitItem.Click += trayExitItem_Click;
        // trayIcon
        trayIcon.ContextMenuStrip = trayMenu;
        trayIcon.Text = "WelsaRix";
        trayIcon.Visible = true;
        trayIcon.DoubleClick += trayIcon_DoubleClick;
        // uiTimer
        uiTimer.Interval = 250;
        uiTimer.Tick += uiTimer_Tick;
        // MainForm
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(243, 243, 243);
        ClientSize = new Size(760, 500);
        Controls.Add(pnlContent);
        Controls.Add(pnlHeader);
        Font = new Font("Segoe UI Variable Text", 9F);
        MinimumSize = new Size(680, 440);
        Name = "MainForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "WelsaRix";
        FormClosing += MainForm_FormClosing;
        pnlHeader.ResumeLayout(false);
        pnlHeader.PerformLayout();
        pnlContent.ResumeLayout(false);
        tabMain.ResumeLayout(false);
        tabCapture.ResumeLayout(false);
        tabCapture.PerformLayout();
        tabVideoSettings.ResumeLayout(false);
        tabVideoSettings.PerformLayout();
        ((ISupportInitialize)numFps).EndInit();
        ((ISupportInitialize)numQuality).EndInit();
        ((ISupportInitialize)numBitrate).EndInit();
        ((ISupportInitialize)numQueue).EndInit();
        ((ISupportInitialize)numAutoStop).EndInit();
        tabAudioSettings.ResumeLayout(false);
        tabAudioSettings.PerformLayout();
        ((ISupportInitialize)numSystemGain).EndInit();
        ((ISupportInitialize)numMicGain).EndInit();
        ((ISupportInitialize)numAacBitrate).EndInit();
        tabOutputSettings.ResumeLayout(false);
        tabOutputSettings.PerformLayout();
        ((ISupportInitialize)numMinDisk).EndInit();
        tabAdvanced.ResumeLayout(false);
        tabAdvanced.PerformLayout();
        ((ISupportInitialize)numNvMaxBitrate).EndInit();
        ((ISupportInitialize)numNvQp).EndInit();
        ((ISupportInitialize)numNvGop).EndInit();
        trayMenu.ResumeLayout(false);
        ResumeLayout(false);
    }

    /// <summary>
    /// Pairs a backend preference with its label; ToString supplies the text the combo box shows.
    /// </summary>
    private sealed record CaptureBackendItem(CaptureBackendPreference Preference, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// Lookups compare Mode; the label is for display only.
    /// </summary>
    private sealed record CaptureModeItem(CaptureMode Mode, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// Which presentation is active. It decides what SavePresentationPosition stores and whether
    /// the pickers show the main window again.
    /// </summary>
    private enum UiPresentationMode
    {
        Full = 0,
        Mini = 1,
        Hidden = 2,
    }
}
