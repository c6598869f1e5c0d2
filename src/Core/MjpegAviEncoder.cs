using System.Drawing.Imaging;

namespace WelsaRix.Core;

/// <summary>
/// The built-in encoder: JPEG frames at the chosen quality into an MJPEG AVI that is written as
/// &lt;name&gt;.avi.partial while recording. MJPEG carries no timestamps, so a frame slot that capture
/// missed repeats the last frame and the video lasts as long as was recorded.
/// </summary>
public sealed class MjpegAviEncoder : IVideoEncoder
{
    private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == ImageFormat.Jpeg.Guid);
    private readonly MjpegAviWriter _writer;
    private readonly EncoderParameters _jpegParameters;
    private readonly Size _size;
    private readonly long _frameDuration100Ns;
    private byte[]? _lastFrame;

    public MjpegAviEncoder(string outputPath, Size size, int framesPerSecond, int jpegQuality)
    {
        OutputPath = outputPath;
        _size = size;
        _frameDuration100Ns = 10_000_000L / framesPerSecond;
        _jpegParameters = new EncoderParameters(1);
        _jpegParameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(jpegQuality, 1, 100));
        _writer = new MjpegAviWriter(outputPath, size.Width, size.Height, framesPerSecond);
    }

    public string Name => "Built-in MJPEG / AVI";
    public string OutputPath { get; }
    public long FramesWritten => _writer.FrameCount;
    public bool SupportsTimestamps => false;

    public void WriteFrame(VideoFramePacket packet)
    {
        var frame = packet.Frame ?? throw new ArgumentException("The built-in encoder needs a CPU frame.", nameof(packet));
        var jpeg = Encode(frame);
        RepeatLastFrameUntil(packet.Timestamp100Ns);
        _writer.WriteFrame(jpeg);
        _lastFrame = jpeg;
    }

    /// <summary>
    /// Fills every frame slot that ends by <paramref name="timestamp100Ns"/> with the last
    /// frame: the gaps between frames, and at stop the still ending after the last new picture.
    /// </summary>
    public void RepeatLastFrameUntil(long timestamp100Ns)
    {
        var slot = timestamp100Ns / _frameDuration100Ns;
        while (_lastFrame is not null && _writer.FrameCount < slot)
            _writer.WriteFrame(_lastFrame);
    }

    private byte[] Encode(Bitmap frame)
    {
        using var ms = new MemoryStream();
        if (frame.Size == _size)
        {
            frame.Save(ms, JpegCodec, _jpegParameters);
        }
        else
        {
            // A source that changed size (a resized window) is drawn onto the recording's canvas.
            using var canvas = new Bitmap(_size.Width, _size.Height);
            using (var g = Graphics.FromImage(canvas)) g.DrawImage(frame, 0, 0, frame.Width, frame.Height);
            canvas.Save(ms, JpegCodec, _jpegParameters);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Finishes the file: writes its index and final sizes.
    /// </summary>
    public void Dispose()
    {
        _writer.Complete();
        _jpegParameters.Dispose();
    }
}
