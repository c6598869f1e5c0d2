namespace WelsaRix.Models
{
    public enum CaptureMode
    {
        VirtualDesktop,
        Monitor,
        Region,
        Window
    }

    public enum RecorderState
    {
        Idle,
        Recording,
        Paused,
        Stopping,
        Faulted
    }

    public enum VideoEncoderKind
    {
        /// <summary>
        /// Values are explicit; the gap before 10 keeps the graphics-card encoders in their own
        /// numeric range, so keep existing numbers unchanged.
        /// </summary>
        BuiltInMjpeg = 0,
        MediaFoundationH264 = 1,
        NvidiaH264 = 10,
        NvidiaHevc = 11,
        NvidiaAv1 = 12
    }

    public enum CaptureBackendPreference
    {
        Auto,
        NativeBitBlt,
        CompatibilityGdi,
        WindowsGraphicsCapture
    }

    public enum NvencRateControl
    {
        Cbr,
        Vbr,
        ConstQp
    }

    public enum NvencPreset
    {
        /// <summary>
        /// Presets are numbered 1 to 7 to match their P names; there is no zero member, so a
        /// default-initialised value names no preset.
        /// </summary>
        P1 = 1,
        P2 = 2,
        P3 = 3,
        P4 = 4,
        P5 = 5,
        P6 = 6,
        P7 = 7
    }

    public enum NvencUsageMode
    {
        Quality,
        LowLatency,
        GeneralCompatibility
    }

    public enum NvencH264Profile
    {
        Auto,
        Main,
        High
    }

    /// <summary>
    /// Everything the main window saves between runs. Defaults match the designer's control values;
    /// handles are stored as long because the settings file cannot hold IntPtr.
    /// </summary>
    public sealed class RecorderSettings
    {
        public string OutputDirectory { get; set; } = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) is { Length: > 0 } videos
                ? videos
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "WelsaRix");
        public CaptureMode CaptureMode { get; set; } = CaptureMode.VirtualDesktop;
        public CaptureBackendPreference CaptureBackendPreference { get; set; } = CaptureBackendPreference.Auto;
        public Rectangle CaptureRectangle { get; set; }
        public string CaptureSourceName { get; set; } = "";
        public long CaptureWindowHandle { get; set; }
        public long CaptureMonitorHandle { get; set; }
        public int FramesPerSecond { get; set; } = 30;
        public int JpegQuality { get; set; } = 72;
        public bool ShowCursor { get; set; } = true;
        public bool OpenFolderAfterStop { get; set; }
        public int AutoStopMinutes { get; set; }
        public int MinimumFreeDiskMb { get; set; } = 512;
        public int EncoderQueueCapacity { get; set; } = 24;
        public VideoEncoderKind VideoEncoder { get; set; } = VideoEncoderKind.MediaFoundationH264;
        public int H264BitrateMbps { get; set; } = 8;
        public bool RecordSystemAudio { get; set; } = true;
        public bool RecordMicrophone { get; set; }
        public bool KeepSeparateAudioFiles { get; set; }
        public bool BuildMixedAudioTrack { get; set; } = true;
        public int SystemAudioGainPercent { get; set; } = 100;
        public int MicrophoneGainPercent { get; set; } = 100;
        public bool MuxAudioIntoMp4 { get; set; } = true;
        public int AacBitrateKbps { get; set; } = 160;
        public NvencPreset NvencPreset { get; set; } = NvencPreset.P5;
        public NvencRateControl NvencRateControl { get; set; } = NvencRateControl.Vbr;
        public NvencH264Profile NvencH264Profile { get; set; } = NvencH264Profile.High;
        public NvencUsageMode NvencUsageMode { get; set; } = NvencUsageMode.GeneralCompatibility;
        public int NvencMaxBitrateMbps { get; set; } = 20;
        public int NvencConstQp { get; set; } = 23;
        public int NvencGopSeconds { get; set; } = 2;
        /// <summary>
        /// Set once the main window has applied its video-first migration, which then never runs again.
        /// </summary>
        public bool VideoFirstMigrationApplied { get; set; }
        /// <summary>
        /// int.MinValue means no mini window position has been saved.
        /// </summary>
        public int MiniWindowX { get; set; } = int.MinValue;
        public int MiniWindowY { get; set; } = int.MinValue;
    }

    /// <summary>
    /// One entry of the capture source list; combo boxes show its DisplayName.
    /// </summary>
    public sealed class CaptureSourceInfo
    {
        public CaptureMode Mode { get; set; }
        public Rectangle Bounds { get; set; }
        public string DisplayName { get; set; } = "";
        public long NativeHandle { get; set; }

        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// An encoder as the encoder list shows it, with whether this machine can use it and why not.
    /// </summary>
    public sealed record EncoderCapability(VideoEncoderKind Kind, string DisplayName, bool Available, bool Implemented, string Detail)
    {
        public override string ToString() => DisplayName;
    }
}
