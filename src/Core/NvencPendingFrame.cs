namespace WelsaRix.Core;

/// <summary>
/// Tracks a frame that has been submitted to the encoder and is awaiting output.
/// </summary>
/// <param name="FrameIndex">Frame number.</param>
/// <param name="Timestamp100Ns">Presentation timestamp in 100-nanosecond units.</param>
/// <param name="Duration100Ns">Frame duration in 100-nanosecond units.</param>
/// <param name="OutputBitstream">Native handle to the NvEnc output bitstream buffer.</param>
internal sealed record NvencPendingFrame(
    uint FrameIndex,
    long Timestamp100Ns,
    long Duration100Ns,
    nint OutputBitstream);
