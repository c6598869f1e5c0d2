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
        LowLatency
    }

    public enum NvencH264Profile
    {
        Auto,
        Main,
        High
    }
}
