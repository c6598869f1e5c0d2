using System.Drawing.Imaging;
using System.Text;
using WelsaRix.Core;
using WelsaRix.Services;
using Xunit;

namespace WelsaRix.Tests;

/// <summary>
/// Recovery as the main window's Recover button runs it: Scan the output folder, then Recover each file.
/// </summary>
public class RecoveryTests
{
    [Fact]
    public void RecordingInterruptedMidFrameKeepsEveryCompleteFrame()
    {
        var folder = TestSupport.NewFolder();
        var partial = Path.Combine(folder, "x.avi.partial");
        TestAvi.Write(partial, 3, complete: false);
        using (var s = new FileStream(partial, FileMode.Append))
            s.Write([.. Encoding.ASCII.GetBytes("00dc"), .. BitConverter.GetBytes(5000), 0xFF, 0xD8, 1, 2, 3], 0, 13);

        var service = new RecordingRecoveryService();
        var result = service.Recover(Assert.Single(service.Scan(folder)));

        Assert.True(result.Success, result.Message);
        Assert.Equal(3, result.FrameCount);
        Assert.False(File.Exists(partial));
        // The repaired file itself: RIFF size, the main and stream headers' frame counts, and an
        // idx1 of the three frames where the cut-off frame stood, ending the file.
        var bytes = File.ReadAllBytes(Path.Combine(folder, "x.avi"));
        int At(int offset) => BitConverter.ToInt32(bytes, offset);
        Assert.Equal((bytes.Length - 8, 3, 3), (At(4), At(48), At(140)));
        var frames = new List<(int, int)>();
        for (var chunk = 224; frames.Count < 3; chunk += 8 + At(chunk + 4) + (At(chunk + 4) & 1))
            frames.Add((chunk - 220, At(chunk + 4)));
        var index = 220 + frames[2].Item1 + 8 + frames[2].Item2 + (frames[2].Item2 & 1);
        Assert.Equal(("idx1", 3 * 16, bytes.Length), (Encoding.ASCII.GetString(bytes, index, 4), At(index + 4), index + 8 + 3 * 16));
        Assert.Equal(frames, Enumerable.Range(0, 3).Select(i => (At(index + 16 + i * 16), At(index + 20 + i * 16))));
        using var reader = MjpegAviReader.Open(Path.Combine(folder, "x.avi"));
        Assert.Equal((3, 32, 24, 10), (reader.FrameCount, reader.Width, reader.Height, reader.FramesPerSecond));
        for (var i = 0; i < 3; i++)
            using (var frame = reader.ReadBitmap(i)) Assert.Equal(new Size(32, 24), frame.Size);
    }

    [Fact]
    public void RefusedRecoveryLeavesThePartialFileUnchanged()
    {
        var folder = TestSupport.NewFolder();
        var bad = Path.Combine(folder, "bad.avi.partial");
        var bytes = Encoding.ASCII.GetBytes("no header, just text");
        File.WriteAllBytes(bad, bytes);
        var partial = Path.Combine(folder, "x.avi.partial");
        TestAvi.Write(partial, 2, complete: false);
        var unfinished = File.ReadAllBytes(partial);
        File.WriteAllText(Path.Combine(folder, "x.avi"), "finished");

        var service = new RecordingRecoveryService();
        var results = service.Scan(folder).OrderBy(c => c.PartialFile).Select(service.Recover).ToList();

        // A file that is no MJPEG AVI fails untouched.
        Assert.False(results[0].Success);
        Assert.StartsWith("Not an MJPEG AVI", results[0].Message);
        Assert.Equal(bytes, File.ReadAllBytes(bad));
        Assert.False(File.Exists(Path.Combine(folder, "bad.avi")));
        // A finished recording of the same name is never overwritten, nor the partial file repaired.
        Assert.False(results[1].Success);
        Assert.Equal("x.avi already exists; the partial file was left as it is.", results[1].Message);
        Assert.Equal(unfinished, File.ReadAllBytes(partial));
        Assert.Equal("finished", File.ReadAllText(Path.Combine(folder, "x.avi")));
    }

    [Theory]
    [InlineData("")]
    [InlineData("  ")]
    public void BlankFolderHasNothingToRecover(string folder) => Assert.Empty(new RecordingRecoveryService().Scan(folder));
}

/// <summary>
/// Recordings made with the program's own writer, each frame a different colour so frames differ.
/// </summary>
internal static class TestAvi
{
    public static void Write(string path, int frames, bool complete = true)
    {
        var writer = new MjpegAviWriter(path, 32, 24, 10);
        for (var i = 0; i < frames; i++)
        {
            using var bitmap = new Bitmap(32, 24);
            using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.FromArgb(i * 50 % 256, 90, 200));
            using var ms = new MemoryStream();
            bitmap.Save(ms, ImageFormat.Jpeg);
            writer.WriteFrame(ms.ToArray());
        }
        if (complete) writer.Complete();
        writer.Dispose();
    }
}
