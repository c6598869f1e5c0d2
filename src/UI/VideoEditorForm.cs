/*
 * Holds one open MjpegAviReader at a time and two frame indices, the start and end marks, which
 * the buttons set from the slider. LoadVideo swaps in a new reader only after it has opened and
 * holds frames, resets the marks to the whole recording and shows frame 0. ShowFrame and
 * UpdateControls keep the picture, the labels and the enabled state in line with the slider.
 * SaveTrimmed copies the marked range through MjpegAviWriter and reports failures through
 * ShowMessage instead of throwing.
 */
using WelsaRix.Core;

namespace WelsaRix.UI;

/// <summary>
/// Trims a recording of the built-in encoder: pick a start and an end frame and save those frames
/// as a new AVI. The JPEG frames are copied as they are, so trimming never re-encodes or loses quality.
/// </summary>
public class VideoEditorForm : Form
{
    private System.ComponentModel.IContainer? components;
    private Panel pnlHeader;
    private Button btnOpen;
    private Label lblFile;
    private PictureBox picFrame;
    private TrackBar trkFrame;
    private Label lblFrame;
    private Button btnMarkStart;
    private Button btnMarkEnd;
    private Label lblMarks;
    private Button btnSave;

    /// <summary>
    /// Null until a recording loads, which keeps the mark, save and slider controls disabled.
    /// </summary>
    private MjpegAviReader? _reader;
    /// <summary>
    /// Zero-based and inclusive; nothing stops the end from being marked before the start, which
    /// SaveTrimmed then refuses.
    /// </summary>
    private int _markStart;
    private int _markEnd;

    public VideoEditorForm()
    {
        InitializeComponent();
        UpdateControls();
    }

    /// <summary>
    /// Opens a recording and marks all its frames; a file that cannot be read leaves the open one as it is.
    /// </summary>
    public bool LoadVideo(string path)
    {
        MjpegAviReader reader;
        try
        {
            reader = MjpegAviReader.Open(path);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            ShowMessage(ex.Message);
            return false;
        }
        // The slider needs at least one frame to stand on.
        if (reader.FrameCount == 0)
        {
            reader.Dispose();
            ShowMessage("The recording holds no complete frame.");
            return false;
        }

        // The previous reader is disposed only here, after both checks on the new one have passed.
        _reader?.Dispose();
        _reader = reader;
        _markStart = 0;
        _markEnd = reader.FrameCount - 1;
        lblFile.Text = $"{Path.GetFileName(path)} • {reader.Width} × {reader.Height} • {reader.FramesPerSecond} fps";
        // For 120 frames the slider runs 0 to 119. _reader is replaced first because shrinking
        // Maximum can clamp Value and fire ValueChanged, which reads from the new reader.
        trkFrame.Maximum = reader.FrameCount - 1;
        trkFrame.Value = 0;
        // Called directly because setting Value to 0 raises no ValueChanged when the slider
        // already stood at 0.
        ShowFrame();
        return true;
    }

    /// <summary>
    /// Writes the marked frames, start to end inclusive, as a new AVI with the same size and rate.
    /// The writer never overwrites a file, so the source cannot be lost to a save over itself.
    /// </summary>
    public bool SaveTrimmed(string path)
    {
        if (_reader == null) return false;
        if (_markEnd < _markStart)
        {
            ShowMessage("The end mark is before the start mark; nothing was saved.");
            return false;
        }
        try
        {
            using var writer = new MjpegAviWriter(path, _reader.Width, _reader.Height, _reader.FramesPerSecond);
            // Frames are read and written in order, one per index, so marks 10 and 19 copy 10
            // frames.
            for (var i = _markStart; i <= _markEnd; i++) writer.WriteFrame(_reader.ReadFrame(i));
            // Reached only when every frame was written; an exception skips it and leaves the
            // writer to be disposed by the using.
            writer.Complete();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowMessage(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Tells the user why nothing happened; overridable so that tests can read it without a modal box.
    /// </summary>
    protected virtual void ShowMessage(string text) =>
        MessageBox.Show(this, text, "Video Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    private void btnOpen_Click(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog { Filter = "AVI recordings (*.avi)|*.avi" };
        if (dialog.ShowDialog(this) == DialogResult.OK) LoadVideo(dialog.FileName);
    }

    private void btnSave_Click(object? sender, EventArgs e)
    {
        // No overwrite prompt: the writer refuses an existing file, and says so.
        using var dialog = new SaveFileDialog { Filter = "AVI recordings (*.avi)|*.avi", DefaultExt = "avi", OverwritePrompt = false };
        if (dialog.ShowDialog(this) == DialogResult.OK) SaveTrimmed(dialog.FileName);
    }

    private void btnMarkStart_Click(object? sender, EventArgs e)
    {
        // The mark takes the zero-based index on the slider, not the one-based number the label
        // shows.
        _markStart = trkFrame.Value;
        UpdateControls();
    }

    private void btnMarkEnd_Click(object? sender, EventArgs e)
    {
        _markEnd = trkFrame.Value;
        UpdateControls();
    }

    private void trkFrame_ValueChanged(object? sender, EventArgs e) => ShowFrame();

    private void ShowFrame()
    {
        if (_reader == null) return;
        // The old bitmap is disposed only after the picture box holds the new one, so the picture
        // box never paints a disposed image.
        var old = picFrame.Image;
        picFrame.Image = _reader.ReadBitmap(trkFrame.Value);
        old?.Dispose();
        UpdateControls();
    }

    /// <summary>
    /// Frames are counted from 1 on screen, as a user counts them.
    /// </summary>
    private void UpdateControls()
    {
        var loaded = _reader != null;
        btnMarkStart.Enabled = btnMarkEnd.Enabled = btnSave.Enabled = trkFrame.Enabled = loaded;
        // With the slider at 0 in a 120-frame recording, this reads Frame 1 / 120.
        lblFrame.Text = loaded ? $"Frame {trkFrame.Value + 1} / {_reader!.FrameCount}" : "Frame 0 / 0";
        lblMarks.Text = loaded ? $"Start: {_markStart + 1}  End: {_markEnd + 1}" : "Start: –  End: –";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
            _reader?.Dispose();
            // ShowFrame disposes each bitmap it replaces, so the last one shown is disposed here.
            picFrame.Image?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        pnlHeader = new Panel();
        btnOpen = new Button();
        lblFile = new Label();
        picFrame = new PictureBox();
        trkFrame = new TrackBar();
        lblFrame = new Label();
        btnMarkStart = new Button();
        btnMarkEnd = new Button();
        lblMarks = new Label();
        btnSave = new Button();

        pnlHeader.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)picFrame).BeginInit();
        ((System.ComponentModel.ISupportInitialize)trkFrame).BeginInit();
        SuspendLayout();

        pnlHeader.BackColor = Color.FromArgb(245, 246, 248);
        pnlHeader.Controls.Add(lblFile);
        pnlHeader.Controls.Add(btnOpen);
        pnlHeader.Dock = DockStyle.Top;
        pnlHeader.Name = "pnlHeader";
        pnlHeader.Size = new Size(720, 52);

        btnOpen.Location = new Point(12, 11);
        btnOpen.Name = "btnOpen";
        btnOpen.Size = new Size(90, 30);
        btnOpen.Text = "Open...";
        btnOpen.UseVisualStyleBackColor = true;
        btnOpen.Click += btnOpen_Click;

        lblFile.AutoSize = true;
        lblFile.Location = new Point(114, 18);
        lblFile.Name = "lblFile";
        lblFile.Text = "Open a recording of the built-in MJPEG encoder (.avi).";

        picFrame.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        picFrame.BackColor = Color.FromArgb(249, 249, 249);
        picFrame.BorderStyle = BorderStyle.FixedSingle;
        picFrame.Location = new Point(12, 64);
        picFrame.Name = "picFrame";
        picFrame.Size = new Size(696, 360);
        picFrame.SizeMode = PictureBoxSizeMode.Zoom;
        picFrame.TabStop = false;

        trkFrame.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        trkFrame.Location = new Point(12, 432);
        trkFrame.Maximum = 0;
        trkFrame.Name = "trkFrame";
        trkFrame.Size = new Size(696, 45);
        trkFrame.TickStyle = TickStyle.None;
        trkFrame.ValueChanged += trkFrame_ValueChanged;

        lblFrame.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        lblFrame.AutoSize = true;
        lblFrame.Location = new Point(12, 482);
        lblFrame.Name = "lblFrame";

        btnMarkStart.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        btnMarkStart.Location = new Point(150, 476);
        btnMarkStart.Name = "btnMarkStart";
        btnMarkStart.Size = new Size(90, 30);
        btnMarkStart.Text = "Mark start";
        btnMarkStart.UseVisualStyleBackColor = true;
        btnMarkStart.Click += btnMarkStart_Click;

        btnMarkEnd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        btnMarkEnd.Location = new Point(246, 476);
        btnMarkEnd.Name = "btnMarkEnd";
        btnMarkEnd.Size = new Size(90, 30);
        btnMarkEnd.Text = "Mark end";
        btnMarkEnd.UseVisualStyleBackColor = true;
        btnMarkEnd.Click += btnMarkEnd_Click;

        lblMarks.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        lblMarks.AutoSize = true;
        lblMarks.Location = new Point(348, 482);
        lblMarks.Name = "lblMarks";

        btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        btnSave.Font = new Font("Segoe UI Variable Text", 9F, FontStyle.Bold);
        btnSave.Location = new Point(558, 476);
        btnSave.Name = "btnSave";
        btnSave.Size = new Size(150, 30);
        btnSave.Text = "Save trimmed copy...";
        btnSave.UseVisualStyleBackColor = true;
        btnSave.Click += btnSave_Click;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(243, 243, 243);
        ClientSize = new Size(720, 520);
        Controls.Add(btnSave);
        Controls.Add(lblMarks);
        Controls.Add(btnMarkEnd);
        Controls.Add(btnMarkStart);
        Controls.Add(lblFrame);
        Controls.Add(trkFrame);
        Controls.Add(picFrame);
        Controls.Add(pnlHeader);
        Font = new Font("Segoe UI Variable Text", 9F);
        MinimumSize = new Size(560, 400);
        Name = "VideoEditorForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Video Editor";
        pnlHeader.ResumeLayout(false);
        pnlHeader.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)picFrame).EndInit();
        ((System.ComponentModel.ISupportInitialize)trkFrame).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
