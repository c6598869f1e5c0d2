/*
 * Shows a fixed-size about dialog with the product name, running version, logo and two
 * shell-opened links. The constructor builds the controls first and only then fills in the version
 * and logo. Both links go through one helper that ignores launch failures.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace WelsaRix.UI;

public class AboutForm : Form
{
    private System.ComponentModel.IContainer? components;
    private PictureBox picLogo;
    private Label lblProduct;
    private Label lblVersion;
    private Label lblAuthorTitle;
    private LinkLabel lnkAuthorEmail;
    private Label lblWebsiteTitle;
    private LinkLabel lnkWebsite;
    private Label lblCoDeveloper;
    private Label lblDescription;
    private Button btnClose;

    public AboutForm()
    {
        InitializeComponent();

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        lblVersion.Text = "Version " + (version?.ToString(3) ?? "28.0.0");

        try
        {
            // Reuses the executable's own icon as the logo, and any failure leaves the picture box
            // empty.
            var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (icon != null) picLogo.Image = icon.ToBitmap();
        }
        catch { }
    }

    private void lnkAuthorEmail_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        => OpenTarget("mailto:contact@recorder.example");

    private void lnkWebsite_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        => OpenTarget("https://recorder.example");

    private static void OpenTarget(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) components?.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        picLogo = new PictureBox();
        lblProduct = new Label();
        lblVersion = new Label();
        lblAuthorTitle = new Label();
        lnkAuthorEmail = new LinkLabel();
        lblWebsiteTitle = new Label();
        lnkWebsite = new LinkLabel();
        lblCoDeveloper = new Label();
        lblDescription = new Label();
        btnClose = new Button();

        ((System.ComponentModel.ISupportInitialize)picLogo).BeginInit();
        SuspendLayout();

        picLogo.Location = new Point(24, 24);
        picLogo.Name = "picLogo";
        picLogo.Size = new Size(88, 88);
        picLogo.SizeMode = PictureBoxSizeMode.Zoom;
        picLogo.TabStop = false;

        lblProduct.AutoSize = true;
        lblProduct.Font = new Font("Segoe UI Variable Display", 16F, FontStyle.Bold);
        lblProduct.Location = new Point(132, 24);
        lblProduct.Name = "lblProduct";
        lblProduct.Text = "WelsaRix";

        lblVersion.AutoSize = true;
        lblVersion.Location = new Point(134, 60);
        lblVersion.Name = "lblVersion";
        lblVersion.Text = "Version";

        lblAuthorTitle.AutoSize = true;
        lblAuthorTitle.Font = new Font("Segoe UI Variable Text", 9F, FontStyle.Bold);
        lblAuthorTitle.Location = new Point(24, 142);
        lblAuthorTitle.Name = "lblAuthorTitle";
        lblAuthorTitle.Text = "Author:";

        lnkAuthorEmail.AutoSize = true;
        lnkAuthorEmail.Location = new Point(82, 142);
        lnkAuthorEmail.Name = "lnkAuthorEmail";
        lnkAuthorEmail.Text = "contact@recorder.example";
        lnkAuthorEmail.LinkClicked += lnkAuthorEmail_LinkClicked;

        lblWebsiteTitle.AutoSize = true;
        lblWebsiteTitle.Font = new Font("Segoe UI Variable Text", 9F, FontStyle.Bold);
        lblWebsiteTitle.Location = new Point(24, 174);
        lblWebsiteTitle.Name = "lblWebsiteTitle";
        lblWebsiteTitle.Text = "Website:";

        lnkWebsite.AutoSize = true;
        lnkWebsite.Location = new Point(92, 174);
        lnkWebsite.Name = "lnkWebsite";
        lnkWebsite.Text = "https://recorder.example";
        lnkWebsite.LinkClicked += lnkWebsite_LinkClicked;

        lblCoDeveloper.AutoSize = true;
        lblCoDeveloper.Font = new Font("Segoe UI Variable Text", 9F, FontStyle.Bold);
        lblCoDeveloper.Location = new Point(24, 210);
        lblCoDeveloper.Name = "lblCoDeveloper";
        lblCoDeveloper.Text = "Co-developed with ChatGPT by OpenAI";

        lblDescription.Location = new Point(24, 248);
        lblDescription.Name = "lblDescription";
        lblDescription.Size = new Size(420, 48);
        lblDescription.Text = "Independent screen recording application for Windows.";

        btnClose.DialogResult = DialogResult.OK;
        btnClose.Location = new Point(354, 318);
        btnClose.Name = "btnClose";
        btnClose.Size = new Size(90, 32);
        btnClose.Text = "Close";
        btnClose.UseVisualStyleBackColor = true;

        AcceptButton = btnClose;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(249, 249, 249);
        CancelButton = btnClose;
        ClientSize = new Size(468, 374);
        Controls.Add(btnClose);
        Controls.Add(lblDescription);
        Controls.Add(lblCoDeveloper);
        Controls.Add(lnkWebsite);
        Controls.Add(lblWebsiteTitle);
        Controls.Add(lnkAuthorEmail);
        Controls.Add(lblAuthorTitle);
        Controls.Add(lblVersion);
        Controls.Add(lblProduct);
        Controls.Add(picLogo);
        Font = new Font("Segoe UI Variable Text", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "AboutForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "About WelsaRix";
        ((System.ComponentModel.ISupportInitialize)picLogo).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
