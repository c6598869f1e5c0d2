/*
 * A translucent, borderless, topmost overlay spans the virtual screen and lets the user pick one
 * window from a supplied list. Mouse-down starts a drag. Mouse-move recomputes the rectangle and
 * the candidate so it can be highlighted live. Mouse-up commits the choice. A found window sets
 * SelectedWindow and closes with OK, Esc closes with Cancel, and no match keeps the overlay open
 * with a new hint. Drag rectangles stay in overlay-local coordinates and are shifted by the form's
 * Bounds before being compared with window bounds, which are in virtual-screen coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using WelsaRix.Models;

namespace WelsaRix.UI {
    public class WindowTargetSelectorForm : Form {
        /// <summary>
        /// List order breaks ties, because center and click hit-tests take the first window that
        /// contains the point.
        /// </summary>
        private readonly IReadOnlyList<CaptureSourceInfo> _windows;
        private Point _start;
        private Rectangle _dragRect;
        private bool _dragging;
        /// <summary>
        /// Painted as the live highlight; it becomes SelectedWindow only on a successful mouse-up.
        /// </summary>
        private CaptureSourceInfo? _candidate;
        public CaptureSourceInfo? SelectedWindow { get; private set; }
        public WindowTargetSelectorForm(IReadOnlyList<CaptureSourceInfo> windows) {
            _windows = windows;
            InitializeComponent();
            // Cover every monitor, not just the primary display.
            Bounds = SystemInformation.VirtualScreen;
            DoubleBuffered = true;
        }
        private void Selector_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode != Keys.Escape) return;
            DialogResult = DialogResult.Cancel;
            Close();
        }
        private void Selector_MouseDown(object sender, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left) return;
            _start = e.Location;
            _dragRect = Rectangle.Empty;
            _dragging = true;
            // Clearing the old candidate stops a stale highlight from being painted at the start
            // of a new drag.
            _candidate = null;
            Invalidate();
        }
        private void Selector_MouseMove(object sender, MouseEventArgs e) {
            if (!_dragging) return;
            _dragRect = Normalize(_start, e.Location);
            _candidate = FindBestWindow(_dragRect);
            Invalidate();
        }
        private void Selector_MouseUp(object sender, MouseEventArgs e) {
            if (!_dragging) return;
            _dragging = false;
            _dragRect = Normalize(_start, e.Location);
            // A press at (100,100) and release at (105,140) gives width 5, so it counts as a click
            // on the window under the release point.
            if (_dragRect.Width < 8 || _dragRect.Height < 8) {
                // With Bounds.Left at -1920, a local X of 50 becomes screen X -1870.
                var screenPoint = new Point(e.X + Bounds.Left, e.Y + Bounds.Top);
                _candidate = _windows.FirstOrDefault(x => x.Bounds.Contains(screenPoint));
            } else {
                _candidate = FindBestWindow(_dragRect);
            }
            // The rectangle stays drawn and the form stays open so the user can retry.
            if (_candidate == null) {
                lblHint.Text = "No window found in that area. Drag again or press Esc.";
                Invalidate();
                return;
            }
            SelectedWindow = _candidate;
            DialogResult = DialogResult.OK;
            Close();
        }
        // The drag rectangle is in overlay-local coordinates. Convert it back to
        // virtual-screen coordinates before comparing against window bounds.
        //
        // Selection rule:
        //   1. If the drag rectangle's center point is inside a window, prefer that
        //      window. This handles small drags and lets the user change the target
        //      by simply pointing at the window they want.
        //   2. Otherwise pick the window with the highest percentage of its own area
        //      covered by the drag rectangle. This avoids selecting a large window
        //      that is only barely overlapped.
        private CaptureSourceInfo? FindBestWindow(Rectangle localDrag) {
            if (localDrag.IsEmpty) return null;
            var drag = new Rectangle(localDrag.X + Bounds.Left, localDrag.Y + Bounds.Top, localDrag.Width, localDrag.Height);
            // Integer division rounds down, so a drag at (0,0) sized 101x51 has its center at
            // (50,25).
            var center = new Point(drag.Left + drag.Width / 2, drag.Top + drag.Height / 2);
            var centerHit = _windows.FirstOrDefault(x => x.Bounds.Contains(center));
            if (centerHit != null) return centerHit;
            CaptureSourceInfo? best = null;
            double bestOverlapPct = 0;
            foreach (var item in _windows) {
                var inter = Rectangle.Intersect(drag, item.Bounds);
                // Long arithmetic keeps large areas from overflowing int, and a non-overlapping
                // intersection yields zero area and is skipped.
                long interArea = (long)Math.Max(0, inter.Width) * Math.Max(0, inter.Height);
                if (interArea <= 0) continue;
                // The floor of 1 prevents division by zero for zero-sized windows.
                long windowArea = Math.Max(1L, (long)item.Bounds.Width * item.Bounds.Height);
                var pct = interArea / (double)windowArea;
                // Covering 200x100 of a 400x200 window scores 0.25, while covering 100x100 of a
                // 200x100 window scores 0.5 and wins. With a strict comparison, an equal score
                // keeps the earlier window.
                if (pct > bestOverlapPct) {
                    bestOverlapPct = pct;
                    best = item;
                }
            }
            return best;
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (!_dragRect.IsEmpty) {
                using Pen pen = new Pen(Color.DeepSkyBlue, 3f);
                e.Graphics.DrawRectangle(pen, _dragRect);
            }
            if (_candidate != null) {
                var r = _candidate.Bounds;
                // Converts the window back to overlay-local coordinates for drawing.
                r.Offset(-Bounds.Left, -Bounds.Top);
                using Pen pen = new Pen(Color.LimeGreen, 4f);
                e.Graphics.DrawRectangle(pen, r);
                var text = _candidate.DisplayName;
                using Font font = new Font("Segoe UI Variable Text", 10f, FontStyle.Bold);
                // The caption sits 28 pixels above the window, clamped to at least 50 down and 8
                // across so it stays on the overlay.
                var tip = Math.Max(50, r.Top - 28);
                e.Graphics.DrawString(text, font, Brushes.White, Math.Max(8, r.Left + 6), tip);
            }
        }
        /// <summary>
        /// Handles drags in any direction: (50,80) to (10,20) gives X 10, Y 20, width 40, height
        /// 60.
        /// </summary>
        private static Rectangle Normalize(Point a, Point b) {
            return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }
        // WinForms Designer support.
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Its text is replaced by MouseUp when no window is found.
        /// </summary>
        private System.Windows.Forms.Label lblHint;
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.lblHint = new Label();
            this.SuspendLayout();
            // 
            // WindowTargetSelectorForm
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.Black;
            this.Cursor = Cursors.Cross;
            this.FormBorderStyle = FormBorderStyle.None;
            this.KeyPreview = true;
            this.Opacity = 0.22D;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.TopMost = true;
            this.Text = "Select Window";
            this.KeyDown += Selector_KeyDown;
            this.MouseDown += Selector_MouseDown;
            this.MouseMove += Selector_MouseMove;
            this.MouseUp += Selector_MouseUp;
            // 
            // lblHint
            // 
            this.lblHint.AutoSize = true;
            this.lblHint.BackColor = Color.FromArgb(180, 20, 20, 20);
            this.lblHint.ForeColor = Color.White;
            this.lblHint.Font = new System.Drawing.Font("Segoe UI Variable Text", 10F, System.Drawing.FontStyle.Bold);
            this.lblHint.Location = new Point(16, 14);
            this.lblHint.Padding = new Padding(8, 5, 8, 5);
            this.lblHint.Text = "Drag over a window, then release. Esc = cancel";
            this.Controls.Add(this.lblHint);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
