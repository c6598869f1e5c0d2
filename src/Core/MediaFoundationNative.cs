using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace WelsaRix.Core;

/// <summary>
/// Media Foundation entry points, GUIDs and the sink-writer steps shared by the H.264 encoder and
/// the NVENC MP4 muxer, so both build media types and samples the same way. Every call returns an
/// HRESULT that Check turns into an exception.
/// </summary>
internal static class MediaFoundationNative
{
    public const int MF_VERSION = 0x00020070;
    public const int MFSTARTUP_FULL = 0;
    /// <summary>
    /// The one PCM format the AAC stream takes: 16-bit stereo at 48 kHz, 4 bytes a frame.
    /// </summary>
    public const int AudioRate = 48000, AudioBlockAlign = 4;

    public static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");
    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MF_MT_MPEG_SEQUENCE_HEADER = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
    public static readonly Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    public static readonly Guid MF_MT_AUDIO_SAMPLES_PER_SECOND = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    public static readonly Guid MF_MT_AUDIO_NUM_CHANNELS = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    public static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    public static readonly Guid MF_MT_AUDIO_BLOCK_ALIGNMENT = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    public static readonly Guid MFSampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
    public static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFMediaType_Audio = new("73647561-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFAudioFormat_AAC = new("00001610-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFAudioFormat_PCM = new("00000001-0000-0010-8000-00aa00389b71");

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFStartup(int version, int flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFShutdown();

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateAttributes(out IMFAttributes attributes, int initialSize);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMediaType(out IMFMediaType mediaType);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateSample(out IMFSample sample);

    [DllImport("mfreadwrite.dll", ExactSpelling = true)]
    private static extern int MFCreateSinkWriterFromURL([MarshalAs(UnmanagedType.LPWStr)] string url,
        [MarshalAs(UnmanagedType.IUnknown)] object? byteStream, IMFAttributes attributes, out IMFSinkWriter writer);

    public static void Check(int hr) => Marshal.ThrowExceptionForHR(hr);

    /// <summary>
    /// Media Foundation must be started before the sink writer exists; on failure MFStartup's
    /// reference is given back so the caller only has to pair success with MFShutdown.
    /// </summary>
    public static IMFSinkWriter StartSinkWriter(string path)
    {
        Check(MFStartup(MF_VERSION, MFSTARTUP_FULL));
        IMFAttributes? attributes = null;
        try
        {
            Check(MFCreateAttributes(out attributes, 1));
            SetUInt32(attributes, MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1);
            Check(MFCreateSinkWriterFromURL(path, null, attributes, out var writer));
            return writer;
        }
        catch
        {
            MFShutdown();
            throw;
        }
        finally
        {
            if (attributes is not null) Marshal.ReleaseComObject(attributes);
        }
    }

    /// <summary>
    /// Finishes the file (when finish), then gives back the writer and the MFStartup reference even
    /// when Finalize fails.
    /// </summary>
    public static void CloseSinkWriter(IMFSinkWriter writer, bool finish)
    {
        try
        {
            if (finish) Check(writer.Finalize_());
        }
        finally
        {
            Marshal.ReleaseComObject(writer);
            MFShutdown();
        }
    }

    public static void SetUInt32(IMFAttributes target, Guid key, int value) => Check(target.SetUINT32(ref key, value));

    public static void SetGuid(IMFAttributes target, Guid key, Guid value) => Check(target.SetGUID(ref key, ref value));

    /// <summary>
    /// Size and ratio attributes pack two 32-bit numbers into one UINT64, high part first.
    /// </summary>
    public static void SetPair(IMFAttributes target, Guid key, int high, int low) =>
        Check(target.SetUINT64(ref key, ((long)high << 32) | (uint)low));

    public static unsafe void SetBlob(IMFAttributes target, Guid key, byte[] value)
    {
        fixed (byte* data = value) Check(target.SetBlob(ref key, (nint)data, value.Length));
    }

    /// <summary>
    /// Progressive, square-pixel video of the given subtype, size and whole frame rate.
    /// </summary>
    public static void SetVideoType(IMFMediaType type, Guid subtype, int width, int height, int fps)
    {
        SetGuid(type, MF_MT_MAJOR_TYPE, MFMediaType_Video);
        SetGuid(type, MF_MT_SUBTYPE, subtype);
        SetUInt32(type, MF_MT_INTERLACE_MODE, 2); // MFVideoInterlace_Progressive
        SetPair(type, MF_MT_FRAME_SIZE, width, height);
        SetPair(type, MF_MT_FRAME_RATE, fps, 1);
        SetPair(type, MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
    }

    /// <summary>
    /// Adds a stream stored in the file as the output type and fed with samples of the input type;
    /// when the two differ the sink writer inserts the encoder between them.
    /// </summary>
    public static int AddStream(IMFSinkWriter writer, Action<IMFMediaType> output, Action<IMFMediaType> input)
    {
        IMFMediaType? outputType = null, inputType = null;
        try
        {
            Check(MFCreateMediaType(out outputType));
            output(outputType);
            Check(writer.AddStream(outputType, out var stream));
            Check(MFCreateMediaType(out inputType));
            input(inputType);
            Check(writer.SetInputMediaType(stream, inputType, null!));
            return stream;
        }
        finally
        {
            if (inputType is not null) Marshal.ReleaseComObject(inputType);
            if (outputType is not null) Marshal.ReleaseComObject(outputType);
        }
    }

    /// <summary>
    /// Declares the AAC track (before BeginWriting) fed with 16-bit 48 kHz stereo PCM. The AAC
    /// encoder only takes 12000, 16000, 20000 or 24000 bytes a second (96..192 kbps).
    /// </summary>
    public static int AddAacStream(IMFSinkWriter writer, int aacBitrateKbps) => AddStream(writer,
        t => SetAudioType(t, MFAudioFormat_AAC, aacBitrateKbps * 1000 / 8),
        t =>
        {
            SetAudioType(t, MFAudioFormat_PCM, AudioRate * AudioBlockAlign);
            SetUInt32(t, MF_MT_AUDIO_BLOCK_ALIGNMENT, AudioBlockAlign);
        });

    private static void SetAudioType(IMFMediaType type, Guid subtype, int bytesPerSecond)
    {
        SetGuid(type, MF_MT_MAJOR_TYPE, MFMediaType_Audio);
        SetGuid(type, MF_MT_SUBTYPE, subtype);
        SetUInt32(type, MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
        SetUInt32(type, MF_MT_AUDIO_SAMPLES_PER_SECOND, AudioRate);
        SetUInt32(type, MF_MT_AUDIO_NUM_CHANNELS, 2);
        SetUInt32(type, MF_MT_AUDIO_AVG_BYTES_PER_SECOND, bytesPerSecond);
    }

    /// <summary>
    /// Writes a PCM or IEEE-float WAV of any rate and channel count into the AAC stream declared
    /// by AddAacStream, converted to its 16-bit 48 kHz stereo, in 100 ms samples timed from 0.
    /// Returns the PCM bytes written.
    /// </summary>
    public static long WriteWave(IMFSinkWriter writer, int stream, string wavePath)
    {
        using var reader = new WaveFileReader(wavePath);
        // A WAVE_FORMAT_EXTENSIBLE header (as WASAPI writes) is read as its plain PCM or float
        // twin, the only encodings NAudio's sample converters accept: the first two bytes of its
        // SubFormat GUID, at offset 6 of the extra data, are that plain format tag.
        var format = reader.WaveFormat;
        if (format.Encoding == WaveFormatEncoding.Extensible)
            format = WaveFormat.CreateCustomFormat((WaveFormatEncoding)BitConverter.ToUInt16(((WaveFormatExtraData)format).ExtraData, 6),
                format.SampleRate, format.Channels, format.AverageBytesPerSecond, format.BlockAlign, format.BitsPerSample);
        // Multiplexing to two outputs copies mono to both sides and keeps the first two channels
        // of anything wider.
        ISampleProvider samples = new MultiplexingSampleProvider(new[] { new RawSourceWaveStream(reader, format).ToSampleProvider() }, 2);
        if (samples.WaveFormat.SampleRate != AudioRate) samples = new WdlResamplingSampleProvider(samples, AudioRate);
        var pcm = new SampleToWaveProvider16(samples);
        var chunk = new byte[AudioRate / 10 * AudioBlockAlign];
        long written = 0;
        int read;
        while ((read = pcm.Read(chunk, 0, chunk.Length)) > 0)
        {
            var start = Time100Ns(written);
            written += read;
            WriteSample(writer, stream, read, start, Time100Ns(written) - start, false, data => Marshal.Copy(chunk, 0, data, read));
        }
        return written;
    }

    private static long Time100Ns(long pcmBytes) => pcmBytes / AudioBlockAlign * 10_000_000 / AudioRate;

    /// <summary>
    /// Wraps length bytes, which fill copies into the locked buffer, in a sample with the given
    /// time and duration (100 ns) and writes it; a clean point marks a keyframe.
    /// </summary>
    public static void WriteSample(IMFSinkWriter writer, int stream, int length, long time, long duration, bool cleanPoint, Action<nint> fill)
    {
        IMFSample? sample = null;
        Check(MFCreateMemoryBuffer(length, out var buffer));
        try
        {
            Check(buffer.Lock(out var data, out _, out _));
            try { fill(data); }
            finally { Check(buffer.Unlock()); }
            Check(buffer.SetCurrentLength(length));
            Check(MFCreateSample(out sample));
            Check(sample.AddBuffer(buffer));
            Check(sample.SetSampleTime(time));
            Check(sample.SetSampleDuration(duration));
            if (cleanPoint) SetUInt32(sample, MFSampleExtension_CleanPoint, 1);
            Check(writer.WriteSample(stream, sample));
        }
        finally
        {
            if (sample is not null) Marshal.ReleaseComObject(sample);
            Marshal.ReleaseComObject(buffer);
        }
    }
}
