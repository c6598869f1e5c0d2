/*
 * Lets the user drag a rectangle on a translucent, borderless, topmost window over the whole
 * virtual desktop, and returns it in screen coordinates. Mouse down starts a drag, each move
 * redraws the live box, and mouse up accepts it or ignores a drag that is too small so the user
 * can retry. Escape cancels, and callers read SelectedRegion after ShowDialog returns OK.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WelsaRix.UI;

public class RegionSelectorForm : Form
{
    public Rectangle SelectedRegion { get; private set; }

    private Point _start;
    private Rectangle _selection;
    private bool _dragging;
    private System.ComponentModel.IContainer? components;

    public RegionSelectorForm()
    {
        InitializeComponent();
        // Set after InitializeComponent so the cover spans every monitor, replacing the designer
        // size.
        Bounds = SystemInformation.VirtualScreen;
        DoubleBuffered = true;
    }

    private void RegionSelectorForm_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        _start = e.Location;
        _dragging = true;
        _selection = Rectangle.Empty;
        Invalidate();
    }

    private void RegionSelectorForm_MouseMove(object? sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        _selection = Normalize(_start, e.Location);
        Invalidate();
    }

    private void RegionSelectorForm_MouseUp(object? sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        _selection = Normalize(_start, e.Location);
        // A drag under 16 pixels on either side counts as a stray click, and the window stays
        // open.
        if (_selection.Width < 16 || _selection.Height < 16)
            return;

        // Client points are shifted by the window's origin, so with a left monitor at X -1920,
        // client X 100 becomes screen X -1820.
        SelectedRegion = new Rectangle(_selection.Left + Bounds.Left, _selection.Top + Bounds.Top, _selection.Width, _selection.Height);
        DialogResult = DialogResult.OK;
        Close();
    }

    private void RegionSelectorForm_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Escape) return;
        DialogResult = DialogResult.Cancel;
        Close();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_selection.IsEmpty) return;

        using (var pen = new Pen(Color.Red, 3))
            e.Graphics.DrawRectangle(pen, _selection);

        string text = $"{_selection.Width} × {_selection.Height}";
        using (var font = new Font("Segoe UI", 12, FontStyle.Bold))
            e.Graphics.DrawString(text, font, Brushes.White, _selection.Left + 6, Math.Max(2, _selection.Top - 28));
    }

    private static Rectangle Normalize(Point a, Point b) =>
        Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    protected override void Dispose(bool disposing)
    {
        if (disposing) components?.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        SuspendLayout();
        // RegionSelectorForm
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.Black;
        ClientSize = new Size(800, 450);
        Cursor = Cursors.Cross;
        FormBorderStyle = FormBorderStyle.None;
        KeyPreview = true;
        Name = "RegionSelectorForm";
        Opacity = 0.25;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Text = "Select Region";
        TopMost = true;
        KeyDown += RegionSelectorForm_KeyDown;
        MouseDown += RegionSelectorForm_MouseDown;
        MouseMove += RegionSelectorForm_MouseMove;
        MouseUp += RegionSelectorForm_MouseUp;
        ResumeLayout(false);
    }
}
