using System.Runtime.InteropServices;
using static WelsaRix.Core.MediaFoundationNative;

namespace WelsaRix.Core;

/// <summary>
/// Puts NVENC's Annex B .h264 into an MP4 without re-encoding: the sink writer gets the same
/// compressed H.264 type as input and output, so it only packs the access units. The MP4 needs the
/// SPS and PPS up front, taken from the first keyframe. Reports failure instead of throwing so the
/// recorder keeps the .h264.
/// </summary>
public static class NvencMp4Muxer
{
    public static NvencMp4MuxResult Mux(string h264Path, string mp4Path, IReadOnlyList<NvencEncodedSampleInfo> samples, Size size, int framesPerSecond, string? audioWavePath, int aacBitrateKbps)
    {
        long videoBytes = 0, audioBytes = 0;
        try
        {
            if (samples.Count == 0) return new(false, mp4Path, 0, 0, "NVENC wrote no frames, so there is nothing to put into an MP4.");
            using var h264 = new FileStream(h264Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var keyframe = samples.FirstOrDefault(s => s.IsKeyframe);
            var header = keyframe is null ? null : H264AnnexB.SequenceHeader(Read(h264, keyframe));
            if (header is null) return new(false, mp4Path, 0, 0, "The H.264 stream has no keyframe carrying SPS and PPS, so it cannot be put into an MP4.");
            // Same even size as the encoder used.
            var width = Math.Max(2, size.Width & ~1);
            var height = Math.Max(2, size.Height & ~1);
            var writer = StartSinkWriter(mp4Path);
            var complete = false;
            try
            {
                Action<IMFMediaType> h264Type = t =>
                {
                    SetVideoType(t, MFVideoFormat_H264, width, height, framesPerSecond);
                    SetBlob(t, MF_MT_MPEG_SEQUENCE_HEADER, header);
                };
                var video = AddStream(writer, h264Type, h264Type);
                var audio = audioWavePath is null ? -1 : AddAacStream(writer, aacBitrateKbps);
                Check(writer.BeginWriting());
                foreach (var sample in samples)
                {
                    var bytes = Read(h264, sample);
                    WriteSample(writer, video, bytes.Length, sample.Timestamp100Ns, sample.Duration100Ns, sample.IsKeyframe,
                        data => Marshal.Copy(bytes, 0, data, bytes.Length));
                    videoBytes += bytes.Length;
                }
                if (audioWavePath is not null) audioBytes = WriteWave(writer, audio, audioWavePath);
                complete = true;
            }
            finally
            {
                // Finalize only a fully written file, so a write error is the one reported.
                CloseSinkWriter(writer, complete);
            }
            return new(true, mp4Path, videoBytes, audioBytes, $"Muxed {samples.Count:N0} H.264 frames{(audioWavePath is null ? "" : " and AAC audio")} into {mp4Path}.");
        }
        catch (Exception ex)
        {
            return new(false, mp4Path, videoBytes, audioBytes, "The MP4 could not be written: " + ex.Message);
        }
    }

    private static byte[] Read(FileStream h264, NvencEncodedSampleInfo sample)
    {
        var bytes = new byte[sample.Length];
        h264.Position = sample.Offset;
        for (var read = 0; read < bytes.Length;)
        {
            var n = h264.Read(bytes, read, bytes.Length - read);
            if (n == 0) throw new EndOfStreamException($"The .h264 file ends before the frame at byte {sample.Offset:N0}.");
            read += n;
        }
        return bytes;
    }
}
