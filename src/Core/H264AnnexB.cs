namespace WelsaRix.Core;

/// <summary>
/// Reads NAL units out of an H.264 Annex B byte stream (start codes 00 00 01 or 00 00 00 01).
/// </summary>
public static class H264AnnexB
{
    /// <summary>
    /// True when the access unit holds an IDR slice (NAL unit type 5).
    /// </summary>
    public static bool IsIdr(byte[] accessUnit) => NalUnits(accessUnit).Any(n => (accessUnit[n.Start] & 0x1F) == 5);

    /// <summary>
    /// The first SPS (type 7) and first PPS (type 8) of the access unit, each behind a 00 00 00 01
    /// start code: what an MP4 muxer needs as the stream's sequence header. Null when either is
    /// missing.
    /// </summary>
    public static byte[]? SequenceHeader(byte[] accessUnit)
    {
        byte[]? sps = null, pps = null;
        foreach (var (start, end) in NalUnits(accessUnit))
        {
            var type = accessUnit[start] & 0x1F;
            if (type is not (7 or 8)) continue;
            var nal = new byte[end - start + 4];
            nal[3] = 1;
            Array.Copy(accessUnit, start, nal, 4, end - start);
            if (type == 7) sps ??= nal;
            else pps ??= nal;
        }
        return sps is null || pps is null ? null : sps.Concat(pps).ToArray();
    }

    /// <summary>
    /// Each NAL unit as the index of its header byte and the end of its payload. The end drops
    /// trailing zero bytes, which belong to the next 4-byte start code (a NAL unit never ends in
    /// zero).
    /// </summary>
    private static IEnumerable<(int Start, int End)> NalUnits(byte[] data)
    {
        var start = -1;
        for (var i = 0; i + 3 < data.Length; i++)
        {
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                if (start >= 0) yield return (start, TrimZeros(data, start, i));
                start = i + 3;
                i += 2;
            }
        }
        if (start >= 0) yield return (start, TrimZeros(data, start, data.Length));
    }

    private static int TrimZeros(byte[] data, int start, int end)
    {
        while (end > start + 1 && data[end - 1] == 0) end--;
        return end;
    }
}
