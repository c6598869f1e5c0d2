namespace WelsaRix.Core;

/// <summary>
/// Where one compressed access unit lies in the .h264 elementary stream, with its timing.
/// </summary>
public sealed record NvencEncodedSampleInfo(long Offset, int Length, long Timestamp100Ns, long Duration100Ns, bool IsKeyframe);
