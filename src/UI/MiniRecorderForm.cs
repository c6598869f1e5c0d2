/*
 * Shows a borderless, topmost, taskbar-less strip with an icon, an elapsed-time label and three
 * buttons. It holds no recording logic: callers push state in through SetTimer, SetRecordingActive
 * and SetAppIcon, and each button click is only re-raised as RecordStopRequested, RestoreRequested
 * or HideRequested. With no title bar, a left drag on the icon or timer moves the window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace WelsaRix.UI
{
    public class MiniRecorderForm : Form
    {
        /// <summary>
        /// Sent with HTCAPTION, this makes Windows treat the press as a title-bar press and run its
        /// own window-move loop.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;

        private IContainer? components;
        private PictureBox picIcon = null!;
        private Label lblTimer = null!;
        private Button btnRecordStop = null!;
        private Button btnRestore = null!;
        private Button btnHide = null!;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern nint SendMessage(nint hWnd, int msg, int wParam, int lParam);

        public event EventHandler? RecordStopRequested;
        public event EventHandler? RestoreRequested;
        public event EventHandler? HideRequested;

        public MiniRecorderForm()
        {
            InitializeComponent();
        }

        public void SetTimer(TimeSpan elapsed)
        {
            // hh is the Hours component only, so whole days are dropped: 25h 30m shows 01:30:00.
            lblTimer.Text = elapsed.ToString(@"hh\:mm\:ss");
        }

        public void SetRecordingActive(bool active)
        {
            btnRecordStop.Text = active ? "■ STOP" : "● REC";
        }

        public void SetAppIcon(Drawing.Icon? icon)
        {
            if (icon == null) return;
            // Disposes the previous bitmap, since ToBitmap creates a new one on each call.
            picIcon.Image?.Dispose();
            picIcon.Image = icon.ToBitmap();
        }

        private void btnRecordStop_Click(object? sender, EventArgs e) =>
            RecordStopRequested?.Invoke(this, EventArgs.Empty);

        private void btnRestore_Click(object? sender, EventArgs e) =>
            RestoreRequested?.Invoke(this, EventArgs.Empty);

        private void btnHide_Click(object? sender, EventArgs e) =>
            HideRequested?.Invoke(this, EventArgs.Empty);

        private void DragSurface_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // Frees the control's mouse capture so the faked caption press can start the system
            // drag.
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) components?.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            picIcon = new PictureBox();
            lblTimer = new Label();
            btnRecordStop = new Button();
            btnRestore = new Button();
            btnHide = new Button();
            ((ISupportInitialize)picIcon).BeginInit();
            SuspendLayout();
            // 
            // picIcon
            // 
            picIcon.Cursor = Cursors.SizeAll;
            picIcon.Location = new Point(12, 15);
            picIcon.Name = "picIcon";
            picIcon.Size = new Size(66, 66);
            picIcon.SizeMode = PictureBoxSizeMode.Zoom;
            picIcon.TabIndex = 0;
            picIcon.TabStop = false;
            picIcon.MouseDown += DragSurface_MouseDown;
            // 
            // lblTimer
            // 
            lblTimer.AutoSize = true;
            lblTimer.Cursor = Cursors.SizeAll;
            lblTimer.Font = new Font("Segoe UI Variable Display", 15F, FontStyle.Bold);
            lblTimer.ForeColor = Color.White;
            lblTimer.Location = new Point(90, 15);
            lblTimer.Name = "lblTimer";
            lblTimer.Size = new Size(96, 27);
            lblTimer.TabIndex = 1;
            lblTimer.Text = "00:00:00";
            lblTimer.MouseDown += DragSurface_MouseDown;
            // 
            // btnRecordStop
            // 
            btnRecordStop.Font = new Font("Segoe UI Variable Text", 9F, FontStyle.Bold);
            btnRecordStop.Location = new Point(90, 52);
            btnRecordStop.Name = "btnRecordStop";
            btnRecordStop.Size = new Size(93, 42);
            btnRecordStop.TabIndex = 2;
            btnRecordStop.Text = "● REC";
            btnRecordStop.UseVisualStyleBackColor = true;
            btnRecordStop.Click += btnRecordStop_Click;
            // 
            // btnRestore
            // 
            btnRestore.Font = new Font("Segoe UI Symbol", 12F);
            btnRestore.Location = new Point(192, 52);
            btnRestore.Name = "btnRestore";
            btnRestore.Size = new Size(54, 42);
            btnRestore.TabIndex = 3;
            btnRestore.Text = "□";
            btnRestore.UseVisualStyleBackColor = true;
            btnRestore.Click += btnRestore_Click;
            // 
            // btnHide
            // 
            btnHide.Font = new Font("Segoe UI Symbol", 12F);
            btnHide.Location = new Point(255, 52);
            btnHide.Name = "btnHide";
            btnHide.Size = new Size(54, 42);
            btnHide.TabIndex = 4;
            btnHide.Text = "—";
            btnHide.UseVisualStyleBackColor = true;
            btnHide.Click += btnHide_Click;
            // 
            // MiniRecorderForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(32, 32, 32);
            ClientSize = new Size(330, 108);
            Controls.Add(btnHide);
            Controls.Add(btnRestore);
            Controls.Add(btnRecordStop);
            Controls.Add(lblTimer);
            Controls.Add(picIcon);
            Font = new Font("Segoe UI Variable Text", 9F);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MiniRecorderForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "MT Screen Recorder Mini";
            TopMost = true;
            ((ISupportInitialize)picIcon).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
