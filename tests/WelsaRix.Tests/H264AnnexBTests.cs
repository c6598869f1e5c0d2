/*
 * Checks the Annex B walk on streams joined from byte arrays. IsIdr must find an IDR unit behind a
 * three- or four-byte start code. SequenceHeader must pull out SPS and PPS with four-byte start
 * codes, or give null when either is absent.
 */
using WelsaRix.Core;
using Xunit;

namespace WelsaRix.Tests;

/// <summary>
/// The NAL walking behind keyframe detection and the MP4 sequence header, on hand-built streams.
/// </summary>
public class H264AnnexBTests
{
    /// <summary>
    /// Each array is one NAL unit whose first byte is the header; its low five bits give the type,
    /// so 0x65 &amp; 0x1F = 5 marks Idr.
    /// </summary>
    private static readonly byte[] Sps = { 0x67, 0x42, 0x00, 0x1F };
    private static readonly byte[] Pps = { 0x68, 0xCE, 0x3C, 0x80 };
    private static readonly byte[] Idr = { 0x65, 0x88, 0x84 };
    private static readonly byte[] Slice = { 0x41, 0x9A, 0x02 };
    private static readonly byte[] Start4 = { 0, 0, 0, 1 };
    private static readonly byte[] Start3 = { 0, 0, 1 };

    private static byte[] Join(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    [Fact]
    public void IsIdrFindsType5AfterEitherStartCode()
    {
        Assert.True(H264AnnexB.IsIdr(Join(Start4, Idr)));
        Assert.True(H264AnnexB.IsIdr(Join(Start4, Sps, Start4, Pps, Start3, Idr)));
    }

    [Fact]
    public void IsIdrRejectsNonIdrSlicesAndDataWithoutStartCodes()
    {
        Assert.False(H264AnnexB.IsIdr(Join(Start4, Slice)));
        // A bare unit with no start code is never found by the walk, so even type 5 is missed.
        Assert.False(H264AnnexB.IsIdr(Idr));
    }

    [Fact]
    public void SequenceHeaderIsSpsThenPpsWithFourByteStartCodes()
    {
        // The expected header leaves out the leading unit and the IDR, and the PPS's three-byte
        // start code comes back as four bytes.
        var accessUnit = Join(Start4, new byte[] { 0x09, 0xF0 }, Start4, Sps, Start3, Pps, Start4, Idr);

        Assert.Equal(Join(Start4, Sps, Start4, Pps), H264AnnexB.SequenceHeader(accessUnit));
    }

    [Fact]
    public void SequenceHeaderNeedsBothSpsAndPps()
    {
        Assert.Null(H264AnnexB.SequenceHeader(Join(Start4, Sps, Start4, Idr)));
    }
}
