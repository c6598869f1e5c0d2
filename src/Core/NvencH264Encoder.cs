/*
 * Encodes captured D3D11 GPU frames to a raw H.264 file through an NvencNative instance created
 * lazily from the first frame's device. NV12 and BGRA textures go straight to the encoder, and any
 * other format is first turned into NV12 by a D3D11VideoProcessorConverter. Each submitted frame's
 * timing is queued, and each non-empty output packet takes the oldest queued timing as it is
 * appended to the file and recorded as a sample with its byte offset. Dispose drains the encoder,
 * closes the file and copies the native counters into fields, so the status properties still
 * answer afterwards.
 */
using System.Runtime.InteropServices;
using WelsaRix.Models;

namespace WelsaRix.Core;

/// <summary>
/// Direct NVENC encoder.
/// Path: WGC D3D11 texture -> BGRA->NV12 GPU convert (when needed)
/// -> NVENC D3D11 texture input -> native H.264 Annex B elementary stream.
/// </summary>
public sealed class NvencH264Encoder : IGpuVideoEncoder
{
    /// <summary>
    /// Compared against the incoming frame's DxgiFormat to pick the direct NV12 path, the direct
    /// BGRA path or the converter path.
    /// </summary>
    private const uint DxgiFormatNv12 = 103;
    private const uint DxgiFormatB8G8R8A8Unorm = 87;

    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly int _bitrateMbps;
    private readonly NvencPreset _preset;
    private readonly NvencRateControl _rateControl;
    private readonly NvencH264Profile _profile;
    private readonly NvencUsageMode _usageMode;
    private readonly int _maxBitrateMbps;
    private readonly int _constQp;
    private readonly int _gopSeconds;
    private readonly int _outputBufferCount;
    private readonly FileStream _stream;

    private NvencNative? _nvenc;
    private D3D11VideoProcessorConverter? _converter;
    private IntPtr _device;
    private bool _disposed;
    private uint _frameIndex;
    private long _finalResourceRegisterCount;
    private long _finalResourceCacheHits;
    private long _finalNeedMoreInputCount;
    private long _finalOutputDrainCount;
    /// <summary>
    /// One entry per written packet, in file order, with its byte offset, length, timing and
    /// keyframe flag.
    /// </summary>
    private readonly List<NvencEncodedSampleInfo> _samples = new();
    /// <summary>
    /// FIFO of submitted frame timings that have not yet been paired with an output packet; it
    /// grows while the encoder holds frames back.
    /// </summary>
    private readonly Queue<(long Timestamp100Ns, long Duration100Ns)> _pendingSamples = new();
    private string _finalCheckpoint = "NVENC_NOT_FINALIZED";
    private string? _finalFailureStage;
    private string? _finalFailureMessage;

    public string RuntimeStatus { get; private set; } = "Waiting for first D3D11 frame";

    public NvencH264Encoder(
        string outputPath,
        int width,
        int height,
        int fps,
        int bitrateMbps,
        NvencPreset preset,
        NvencRateControl rateControl,
        NvencH264Profile profile,
        NvencUsageMode usageMode,
        int maxBitrateMbps,
        int constQp,
        int gopSeconds,
        int outputBufferCount)
    {
        OutputPath = outputPath;
        // Dimensions are rounded down to even and kept at least 2, e.g. 1921x1081 becomes
        // 1920x1080 and 1 becomes 2.
        _width = Math.Max(2, width & ~1);
        _height = Math.Max(2, height & ~1);
        _fps = Math.Clamp(fps, 1, 240);
        _bitrateMbps = Math.Clamp(bitrateMbps, 1, 200);
        _preset = preset;
        _rateControl = rateControl;
        _profile = profile;
        _usageMode = usageMode;
        // The peak can never fall below the target, e.g. bitrate 20 with max 10 gives a peak of
        // 20.
        _maxBitrateMbps = Math.Clamp(maxBitrateMbps, _bitrateMbps, 400);
        _constQp = Math.Clamp(constQp, 0, 51);
        _gopSeconds = Math.Clamp(gopSeconds, 1, 30);
        _outputBufferCount = Math.Clamp(outputBufferCount, 2, 16);
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? ".");
        // FileMode.Create truncates any existing file, and the 4 MiB buffer batches the many small
        // packet writes.
        _stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read, 4 * 1024 * 1024, FileOptions.SequentialScan);
    }

    public string Name => "NVIDIA NVENC H.264 (direct D3D11/NV12 elementary stream)";
    public string OutputPath { get; }
    public long FramesWritten { get; private set; }
    public bool SupportsTimestamps => true;
    public bool SupportsD3D11TextureInput => true;
    public long Nv12GpuConvertedFrames { get; private set; }
    public long BitstreamBytesWritten { get; private set; }
    public IReadOnlyList<NvencEncodedSampleInfo> EncodedSamples => _samples;
    /// <summary>
    /// These counters read live from the native encoder while it exists and fall back to the
    /// snapshot Dispose stored once it is gone.
    /// </summary>
    public long ResourceRegisterCount => _nvenc?.ResourceRegisterCount ?? _finalResourceRegisterCount;
    public string LastCheckpoint => _nvenc?.LastCheckpoint ?? _finalCheckpoint;
    public string? LastFailureStage => _nvenc?.LastFailureStage ?? _finalFailureStage;
    public string? LastFailureMessage => _nvenc?.LastFailureMessage ?? _finalFailureMessage;
    public long ResourceCacheHits => _nvenc?.ResourceCacheHits ?? _finalResourceCacheHits;
    /// <summary>
    /// Converter pool counters have no snapshot, so they read 0 after Dispose clears the converter.
    /// </summary>
    public long Nv12PoolHits => _converter?.Nv12PoolHits ?? 0;
    public long Nv12PoolMisses => _converter?.Nv12PoolMisses ?? 0;
    public long NeedMoreInputCount => _nvenc?.NeedMoreInputCount ?? _finalNeedMoreInputCount;
    public long OutputDrainCount => _nvenc?.OutputDrainCount ?? _finalOutputDrainCount;
    public int OutputBufferCount => _nvenc?.OutputBufferCount ?? _outputBufferCount;

    /// <summary>
    /// CPU frames are always rejected; only WriteGpuFrame can feed this encoder.
    /// </summary>
    public void WriteFrame(VideoFramePacket packet)
    {
        throw new NotSupportedException("Direct NVENC V18 requires a GPU-resident WGC D3D11 frame. Choose Auto/WGC with Window or Monitor capture, or use Media Foundation for CPU capture modes.");
    }

    public bool WriteGpuFrame(VideoFramePacket packet, GpuFrameDescriptor gpuFrame)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(NvencH264Encoder));
        RuntimeStatus = "NVENC_WRAPPER_FIRST_GPU_FRAME_ACCEPTED";
        // Initialization runs before the index is taken, so a failed start throws without
        // consuming a frame index.
        EnsureInitialized(gpuFrame);

        // Post-increment gives the first frame index 0, 1 to the next, and so on.
        uint frameIndex = _frameIndex++;
        List<byte[]> packets;
        if (gpuFrame.DxgiFormat == DxgiFormatNv12)
        {
            packets = _nvenc!.EncodeNv12Texture(gpuFrame.D3D11Texture, packet.Timestamp100Ns, packet.Duration100Ns, frameIndex);
        }
        else if (gpuFrame.DxgiFormat == DxgiFormatB8G8R8A8Unorm)
        {
            packets = _nvenc!.EncodeBgraTexture(gpuFrame.D3D11Texture, packet.Timestamp100Ns, packet.Duration100Ns, frameIndex);
        }
        else
        {
            using GpuFrameDescriptor nv12 = _converter!.ConvertToNv12(gpuFrame);
            Nv12GpuConvertedFrames++;
            packets = _nvenc!.EncodeNv12Texture(nv12.D3D11Texture, packet.Timestamp100Ns, packet.Duration100Ns, frameIndex);
        }

        // The timing is queued after encoding but before packets are written, so a packet returned
        // for this same frame can still claim it; a zero or negative duration is stored as 1.
        _pendingSamples.Enqueue((packet.Timestamp100Ns, Math.Max(1, packet.Duration100Ns)));
        // An empty result means the encoder is still holding the frame; its timing waits in the
        // queue for a later packet. Once it lets go, the held frames' packets come first.
        foreach (var bytes in packets) WriteEncodedPacket(bytes);
        // Counts frames submitted to the encoder, not packets written, so it can run ahead of the
        // sample count while frames are held.
        FramesWritten++;
        RuntimeStatus = _nvenc!.RuntimeSummary +
            $" • direct BGRA/NV12 • frames {FramesWritten:N0} • {BitstreamBytesWritten / 1024.0 / 1024.0:F1} MiB" +
            $" • reg {_nvenc.ResourceRegisterCount:N0} / cache-hit {_nvenc.ResourceCacheHits:N0}";
        return true;
    }

    private void WriteEncodedPacket(byte[] bytes)
    {
        // Empty packets are ignored and leave the timing queue untouched.
        if (bytes.Length == 0) return;
        if (_pendingSamples.Count == 0)
        {
            throw new InvalidOperationException("NVENC produced output without a matching submitted sample.");
        }

        // Packets are paired with timings purely in submission order, so the encoder is assumed to
        // emit packets in the order frames were submitted.
        var timing = _pendingSamples.Dequeue();
        // The offset is taken before writing, so each sample records where its packet starts in
        // the file.
        long offset = _stream.Position;
        _stream.Write(bytes);
        BitstreamBytesWritten += bytes.Length;
        bool isKeyframe = H264AnnexB.IsIdr(bytes);
        _samples.Add(new NvencEncodedSampleInfo(offset, bytes.Length, timing.Timestamp100Ns, timing.Duration100Ns, isKeyframe));
    }

    private void EnsureInitialized(GpuFrameDescriptor gpuFrame)
    {
        // Returns at once after the first successful start; later frames' device pointers are
        // never checked against the first.
        if (_nvenc is not null) return;
        if (gpuFrame.D3D11Device == IntPtr.Zero || gpuFrame.D3D11Context == IntPtr.Zero)
        {
            throw new InvalidOperationException("The WGC GPU frame does not expose the D3D11 device/context required by direct NVENC.");
        }

        // The converter uses ??= so one built before a failed NVENC start is kept and reused on
        // the retry.
        _device = gpuFrame.D3D11Device;
        _converter ??= new D3D11VideoProcessorConverter(gpuFrame.D3D11Device, gpuFrame.D3D11Context, _width, _height);
        // The field is set only once the native encoder is initialized, so a failed start is
        // tried again on the next frame rather than skipped.
        var nvenc = new NvencNative();
        try
        {
            nvenc.Initialize(gpuFrame.D3D11Device, _width, _height, _fps, _bitrateMbps,
                _preset, _rateControl, _profile, _usageMode, _maxBitrateMbps, _constQp, _gopSeconds, _outputBufferCount);
        }
        catch
        {
            // The failed instance's diagnostics are copied out before it is disposed, because
            // _nvenc stays null and the properties read these fields instead.
            _finalCheckpoint = nvenc.LastCheckpoint;
            _finalFailureStage = nvenc.LastFailureStage;
            _finalFailureMessage = nvenc.LastFailureMessage;
            nvenc.Dispose();
            throw;
        }
        _nvenc = nvenc;
        RuntimeStatus = _nvenc.RuntimeSummary;
    }

    private static GpuFrameDescriptor CloneLease(GpuFrameDescriptor source)
    {
        // The copy takes its own COM reference on the texture and on the device and context when
        // they are non-null, so each AddRef here must be balanced by a release from whoever owns
        // the returned descriptor.
        if (source.D3D11Texture == IntPtr.Zero) throw new InvalidOperationException("NV12 source texture is null.");
        Marshal.AddRef(source.D3D11Texture);
        if (source.D3D11Device != IntPtr.Zero) Marshal.AddRef(source.D3D11Device);
        if (source.D3D11Context != IntPtr.Zero) Marshal.AddRef(source.D3D11Context);
        return new GpuFrameDescriptor(
            source.D3D11Texture,
            source.D3D11Device,
            source.D3D11Context,
            new global::System.Drawing.Size(source.Size.Width, source.Size.Height),
            source.DxgiFormat,
            source.SourceFrameNumber,
            true);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Marked disposed first, so a second call or a later WriteGpuFrame cannot run against
        // half-released state.
        _disposed = true;
        try
        {
            if (_nvenc is not null)
            {
                // EOS flush writes the packets of the frames the encoder still held, then drops
                // timing entries that never got a matching packet.
                foreach (var bytes in _nvenc.Flush()) WriteEncodedPacket(bytes);
                // Timings left after the flush belong to frames that produced no packet; their
                // count is only reported.
                int unmatchedPending = _pendingSamples.Count;
                _pendingSamples.Clear();
                RuntimeStatus = _nvenc.RuntimeSummary + $" • fast EOS • packets {_samples.Count:N0}/{FramesWritten:N0} • unmatched timing dropped {unmatchedPending:N0}";
            }
        }
        finally
        {
            // Flush errors are swallowed so the file handle, converter and native encoder are
            // still released.
            try { _stream.Flush(); } catch { }
            _stream.Dispose();
            _converter?.Dispose();
            if (_nvenc is not null)
            {
                // Counters are snapshotted before the native encoder is disposed so the properties
                // keep reporting final values.
                _finalResourceRegisterCount = _nvenc.ResourceRegisterCount;
                _finalResourceCacheHits = _nvenc.ResourceCacheHits;
                _finalNeedMoreInputCount = _nvenc.NeedMoreInputCount;
                _finalOutputDrainCount = _nvenc.OutputDrainCount;
                _finalCheckpoint = _nvenc.LastCheckpoint;
                _finalFailureStage = _nvenc.LastFailureStage;
                _finalFailureMessage = _nvenc.LastFailureMessage;
                _nvenc.Dispose();
            }
            _converter = null;
            _nvenc = null;
        }
    }
}
