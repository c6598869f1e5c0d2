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
        using var reader = MjpegAviReader.Open(Path.Combine(folder, "x.avi"));
        Assert.Equal((3, 32, 24, 10), (reader.FrameCount, reader.Width, reader.Height, reader.FramesPerSecond));
        for (var i = 0; i < 3; i++)
            using (var frame = reader.ReadBitmap(i)) Assert.Equal(new Size(32, 24), frame.Size);
    }

    [Fact]
    public void FileWithoutAviHeaderFailsAndStaysUnchanged()
    {
        var folder = TestSupport.NewFolder();
        var partial = Path.Combine(folder, "bad.avi.partial");
        var bytes = Encoding.ASCII.GetBytes("no header, just text");
        File.WriteAllBytes(partial, bytes);

        var service = new RecordingRecoveryService();
        var result = service.Recover(Assert.Single(service.Scan(folder)));

        Assert.False(result.Success);
        Assert.StartsWith("Not an MJPEG AVI", result.Message);
        Assert.Equal(bytes, File.ReadAllBytes(partial));
        Assert.False(File.Exists(Path.Combine(folder, "bad.avi")));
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
