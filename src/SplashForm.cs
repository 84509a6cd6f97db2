/*
 * Builds a fixed 400×240 borderless white window that is centred on screen and kept off the
 * taskbar. It shows a loading message, an endlessly animated bar, and the program version in its
 * bottom-right corner. The constructor creates and places every control. HideLoading later hides
 * the message and the bar, so only the version text stays visible.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GaldaVex
{
    /// <summary>
    /// Shown while the main window loads: the version and a running bar, borderless and centred.
    /// </summary>
    public class SplashForm : Form
    {
        private Label lblVersion;
        private Label lblLoading;
        private ProgressBar progressBar1;

        public SplashForm()
        {
            this.lblVersion = new Label();
            this.lblLoading = new Label();
            this.progressBar1 = new ProgressBar();

            this.lblVersion.Dock = DockStyle.Bottom;
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Height = 24;
            this.lblVersion.Text = Program.Version;
            this.lblVersion.TextAlign = ContentAlignment.MiddleRight;

            this.lblLoading.Location = new Point(20, 90);
            this.lblLoading.Name = "lblLoading";
            this.lblLoading.Size = new Size(360, 24);
            this.lblLoading.Text = "正在加载，请稍候...";
            this.lblLoading.TextAlign = ContentAlignment.MiddleCenter;

            this.progressBar1.Location = new Point(20, 120);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(360, 16);
            // Marquee style animates on its own, so no Value is ever set and the bar shows
            // activity rather than an amount of progress.
            this.progressBar1.Style = ProgressBarStyle.Marquee;

            this.BackColor = Color.White;
            this.ClientSize = new Size(400, 240);
            this.Controls.Add(this.lblLoading);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.lblVersion);
            // With no border the user gets no title bar to move or close the window, so closing it
            // is left to the code that shows it.
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "SplashForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
        }

        /// <summary>
        /// Only the message and the bar are hidden; the window itself and the version label stay
        /// shown.
        /// </summary>
        public void HideLoading()
        {
            lblLoading.Visible = false;
            progressBar1.Visible = false;
        }
    }
}
