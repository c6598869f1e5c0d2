namespace WelsaRix.Core;

/// <summary>
/// One captured frame on its way to an encoder. Times are in 100-nanosecond units; Frame is the
/// CPU image and is null for a frame that stays on the graphics card.
/// </summary>
public sealed record VideoFramePacket(long FrameIndex, long Timestamp100Ns, long Duration100Ns, Bitmap? Frame);
