using WelsaRix.Core;
using WelsaRix.UI;
using Xunit;

namespace WelsaRix.Tests;

/// <summary>
/// The editor through the paths its Open and Save buttons pass on, with the slider and mark buttons.
/// </summary>
public class VideoEditorTests
{
    /// <summary>
    /// Keeps the message instead of showing a modal box that would hang the test.
    /// </summary>
    private sealed class Editor : VideoEditorForm
    {
        public string? Message;
        protected override void ShowMessage(string text) => Message = text;
    }

    [Fact]
    public void TrimmedCopyHoldsExactlyTheMarkedFrames() => TestSupport.OnUiThread(() =>
    {
        var folder = TestSupport.NewFolder();
        var source = Path.Combine(folder, "in.avi");
        var trimmed = Path.Combine(folder, "out.avi");
        TestAvi.Write(source, 5);
        using var editor = new Editor();
        editor.Show();
        Assert.True(editor.LoadVideo(source));
        var slider = editor.Controls.OfType<TrackBar>().Single();
        slider.Value = 1;
        ((Button)editor.Controls["btnMarkStart"]).PerformClick();
        slider.Value = 3;
        ((Button)editor.Controls["btnMarkEnd"]).PerformClick();

        Assert.True(editor.SaveTrimmed(trimmed), editor.Message);

        using var a = MjpegAviReader.Open(source);
        using var b = MjpegAviReader.Open(trimmed);
        Assert.Equal((3, a.Width, a.Height, a.FramesPerSecond), (b.FrameCount, b.Width, b.Height, b.FramesPerSecond));
        for (var i = 0; i < 3; i++) Assert.Equal(a.ReadFrame(i + 1), b.ReadFrame(i));
    });

    [Fact]
    public void FileThatIsNoAviGivesTheReadersMessage() => TestSupport.OnUiThread(() =>
    {
        var path = Path.Combine(TestSupport.NewFolder(), "notes.avi");
        File.WriteAllText(path, "just some text");
        using var editor = new Editor();
        Assert.False(editor.LoadVideo(path));
        Assert.StartsWith("Not an MJPEG AVI", editor.Message);
    });
}
