using System.Text;

namespace WelsaRix.Core;

/// <summary>
/// Writes the built-in encoder's MJPEG AVI: a RIFF header with the frame size and rate, then one
/// '00dc' JPEG chunk per frame, flushed as it goes so an interrupted recording keeps every complete
/// frame. Complete (or Repair, for an interrupted file) appends the 'idx1' index and fills in the
/// sizes and counts the header leaves at zero while recording.
/// </summary>
public sealed class MjpegAviWriter : IDisposable
{
    // Byte positions in the header this writer lays down (see WriteHeader).
    private const int RiffSizeAt = 4;
    private const int TotalFramesAt = 48;
    private const int StreamLengthAt = 140;
    private const int MoviListAt = 212;
    private const int FirstChunkAt = MoviListAt + 12;
    private const int MaxChunkBytes = 64 * 1024 * 1024;

    private readonly FileStream _stream;
    private readonly List<(long Offset, int Length)> _frames = new();
    private bool _completed;

    public MjpegAviWriter(string path, int width, int height, int framesPerSecond)
    {
        _stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        WriteHeader(_stream, width, height, framesPerSecond);
        _stream.Flush(true);
    }

    public int FrameCount => _frames.Count;

    public void WriteFrame(byte[] jpeg)
    {
        if (_completed) throw new ObjectDisposedException(nameof(MjpegAviWriter));
        _frames.Add((_stream.Position, jpeg.Length));
        WriteFourCc(_stream, "00dc");
        WriteInt(_stream, jpeg.Length);
        _stream.Write(jpeg, 0, jpeg.Length);
        if ((jpeg.Length & 1) != 0) _stream.WriteByte(0);
        _stream.Flush();
    }

    /// <summary>
    /// Writes the index and the final sizes, then closes the file.
    /// </summary>
    public void Complete()
    {
        if (_completed) return;
        _completed = true;
        using (_stream) WriteIndexAndSizes(_stream, _frames);
    }

    public void Dispose()
    {
        _completed = true;
        _stream.Dispose();
    }

    /// <summary>
    /// Makes a playable AVI of an interrupted recording in place: keeps every complete frame,
    /// cuts an incomplete trailing one, and writes the index and sizes. Returns the frame count.
    /// </summary>
    public static int Repair(string path)
    {
        List<(long Offset, int Length)> frames;
        using (var reader = MjpegAviReader.Open(path)) frames = reader.FrameChunks.ToList();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var end = frames.Count == 0 ? FirstChunkAt : frames[^1].Offset + 8 + frames[^1].Length + (frames[^1].Length & 1);
        stream.SetLength(end);
        WriteIndexAndSizes(stream, frames);
        return frames.Count;
    }

    internal static bool IsChunkSizeValid(long size) => size >= 0 && size <= MaxChunkBytes;

    private static void WriteHeader(Stream s, int width, int height, int fps)
    {
        WriteFourCc(s, "RIFF"); WriteInt(s, 0); WriteFourCc(s, "AVI ");
        WriteFourCc(s, "LIST"); WriteInt(s, 192); WriteFourCc(s, "hdrl");
        // Main header: frame time in microseconds, flags (has index), frames, streams and size.
        WriteFourCc(s, "avih"); WriteInt(s, 56);
        WriteInts(s, 1_000_000 / fps, 0, 0, 0x10, 0, 0, 1, width * height * 3, width, height, 0, 0, 0, 0);
        WriteFourCc(s, "LIST"); WriteInt(s, 116); WriteFourCc(s, "strl");
        // Stream header: video, MJPG, rate/scale = frames per second, length in frames.
        WriteFourCc(s, "strh"); WriteInt(s, 56);
        WriteFourCc(s, "vids"); WriteFourCc(s, "MJPG");
        WriteInts(s, 0, 0, 0, 1, fps, 0, 0, width * height * 3, -1, 0);
        WriteInt(s, 0); WriteInt(s, (height << 16) | (width & 0xFFFF));
        // Format: BITMAPINFOHEADER with MJPG compression.
        WriteFourCc(s, "strf"); WriteInt(s, 40);
        WriteInts(s, 40, width, height);
        WriteInt(s, (24 << 16) | 1);
        WriteFourCc(s, "MJPG");
        WriteInts(s, width * height * 3, 0, 0, 0, 0);
        WriteFourCc(s, "LIST"); WriteInt(s, 0); WriteFourCc(s, "movi");
    }

    private static void WriteIndexAndSizes(FileStream s, IReadOnlyList<(long Offset, int Length)> frames)
    {
        var moviEnd = s.Length;
        s.Position = moviEnd;
        WriteFourCc(s, "idx1");
        WriteInt(s, frames.Count * 16);
        foreach (var (offset, length) in frames)
        {
            WriteFourCc(s, "00dc");
            WriteInt(s, 0x10);
            WriteInt(s, (int)(offset - (MoviListAt + 8)));
            WriteInt(s, length);
        }
        var fileEnd = s.Position;
        Patch(s, RiffSizeAt, (int)(fileEnd - 8));
        Patch(s, TotalFramesAt, frames.Count);
        Patch(s, StreamLengthAt, frames.Count);
        Patch(s, MoviListAt + 4, (int)(moviEnd - (MoviListAt + 8)));
        s.Flush(true);
    }

    private static void Patch(Stream s, long position, int value)
    {
        s.Position = position;
        WriteInt(s, value);
    }

    private static void WriteInts(Stream s, params int[] values)
    {
        foreach (var v in values) WriteInt(s, v);
    }

    private static void WriteInt(Stream s, int value) => s.Write(BitConverter.GetBytes(value), 0, 4);

    private static void WriteFourCc(Stream s, string fourCc) => s.Write(Encoding.ASCII.GetBytes(fourCc), 0, 4);
}

/// <summary>
/// Reads an MJPEG AVI written by MjpegAviWriter, finished or interrupted: the frame size and rate
/// from the header and every complete frame chunk of the 'movi' list.
/// </summary>
public sealed class MjpegAviReader : IDisposable
{
    private readonly FileStream _stream;
    private readonly List<(long Offset, int Length)> _frames = new();

    private MjpegAviReader(FileStream stream) => _stream = stream;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int FramesPerSecond { get; private set; }
    public int FrameCount => _frames.Count;
    internal IReadOnlyList<(long Offset, int Length)> FrameChunks => _frames;

    /// <summary>
    /// Throws InvalidDataException when the file is no MJPEG AVI.
    /// </summary>
    public static MjpegAviReader Open(string path)
    {
        var reader = new MjpegAviReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        try
        {
            reader.Parse();
            return reader;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    public byte[] ReadFrame(int index)
    {
        var (offset, length) = _frames[index];
        var data = new byte[length];
        _stream.Position = offset + 8;
        var read = 0;
        while (read < length)
        {
            var n = _stream.Read(data, read, length - read);
            if (n <= 0) throw new EndOfStreamException();
            read += n;
        }
        return data;
    }

    public Bitmap ReadBitmap(int index)
    {
        using var ms = new MemoryStream(ReadFrame(index));
        using var image = Image.FromStream(ms);
        return new Bitmap(image);
    }

    public void Dispose() => _stream.Dispose();

    private void Parse()
    {
        var length = _stream.Length;
        var br = new BinaryReader(_stream, Encoding.ASCII, leaveOpen: true);
        if (length < 12 || FourCc(br) != "RIFF") throw NotMjpeg("no RIFF header");
        var riffSize = br.ReadUInt32();
        if (FourCc(br) != "AVI ") throw NotMjpeg("not an AVI file");
        // While recording the RIFF size is still zero; the file then ends where the data ends.
        var end = riffSize == 0 || riffSize + 8L > length ? length : riffSize + 8L;
        var handler = "";
        while (_stream.Position + 8 <= end)
        {
            var id = FourCc(br);
            long size = br.ReadUInt32();
            var dataStart = _stream.Position;
            if (id == "LIST")
            {
                var listType = FourCc(br);
                if (listType == "movi")
                {
                    var moviEnd = size == 0 || dataStart + size > end ? end : dataStart + size;
                    ReadMovi(br, moviEnd);
                    break;
                }
                // Header lists are read chunk by chunk; their sub-chunks are handled below.
                continue;
            }
            if (id == "avih" && size >= 40)
            {
                br.ReadBytes(32);
                Width = br.ReadInt32();
                Height = br.ReadInt32();
            }
            else if (id == "strh" && size >= 28 && FourCc(br) == "vids")
            {
                handler = FourCc(br);
                br.ReadBytes(12);
                var scale = br.ReadInt32();
                var rate = br.ReadInt32();
                FramesPerSecond = scale > 0 ? (int)Math.Round(rate / (double)scale) : 0;
            }
            _stream.Position = dataStart + size + (size & 1);
        }
        if (!string.Equals(handler, "MJPG", StringComparison.OrdinalIgnoreCase) || Width <= 0 || Height <= 0 || FramesPerSecond <= 0)
            throw NotMjpeg("no MJPEG video stream header");
    }

    private void ReadMovi(BinaryReader br, long moviEnd)
    {
        while (_stream.Position + 8 <= moviEnd)
        {
            var at = _stream.Position;
            var id = FourCc(br);
            long size = br.ReadUInt32();
            // A chunk that runs past the end is the incomplete trailing frame: it is left out.
            if (!MjpegAviWriter.IsChunkSizeValid(size) || at + 8 + size > moviEnd) break;
            if (id.EndsWith("dc", StringComparison.Ordinal) || id.EndsWith("db", StringComparison.Ordinal))
                _frames.Add((at, (int)size));
            else if (id == "idx1") break;
            _stream.Position = at + 8 + size + (size & 1);
        }
    }

    private static string FourCc(BinaryReader br) => Encoding.ASCII.GetString(br.ReadBytes(4));

    private static InvalidDataException NotMjpeg(string why) => new("Not an MJPEG AVI recording: " + why + ".");
}
