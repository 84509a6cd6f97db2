using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GaldaVex
{
    /// <summary>
    /// The downloads window: a book row (DownloadItem) per Lib.Downloads and a MaterialDownloadItem
    /// per material, newest first. One instance; the static calls come from CEF's UI thread and
    /// are marshalled to the thread that made it. Closing it only hides it.
    /// </summary>
    public class DownloadsForm : Form
    {
        private static DownloadsForm instance;

        private FlowLayoutPanel flowLayoutPanel1;

        /// <summary>
        /// Made on first use, with its handle, so BeginInvoke works before it is first shown.
        /// </summary>
        public static DownloadsForm Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DownloadsForm();
                    IntPtr handle = instance.Handle;
                }
                return instance;
            }
        }

        public static void show()
        {
            Instance.BeginInvoke(new Action(() =>
            {
                Instance.Show();
                if (Instance.WindowState == FormWindowState.Minimized)
                {
                    Instance.WindowState = FormWindowState.Normal;
                }
                Instance.Activate();
            }));
        }

        public static void newdownload(string json)
        {
            Instance.BeginInvoke(new Action(() =>
            {
                var item = DownloadItem.create();
                Instance.AddItem(item);
                item.NewTask(json);
            }));
        }

        /// <summary>
        /// The file goes to Documents/秒秒学, made when missing.
        /// </summary>
        public static void newmaterialdownload(string json)
        {
            Instance.BeginInvoke(new Action(() =>
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + "秒秒学";
                Directory.CreateDirectory(folder);
                var item = MaterialDownloadItem.create();
                Instance.flowLayoutPanel1.Controls.Add(item);
                item.NewTask(json, folder);
            }));
        }

        private DownloadsForm()
        {
            this.flowLayoutPanel1 = new FlowLayoutPanel();
            this.flowLayoutPanel1.AutoScroll = true;
            this.flowLayoutPanel1.Dock = DockStyle.Fill;
            this.flowLayoutPanel1.FlowDirection = FlowDirection.TopDown;
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.WrapContents = false;
            this.flowLayoutPanel1.ClientSizeChanged += flowLayoutPanel1_ClientSizeChanged;

            this.ClientSize = new Size(500, 400);
            this.Controls.Add(this.flowLayoutPanel1);
            this.Name = "DownloadsForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "下载管理";
        }

        /// <summary>
        /// Lists the books and materials already known when the window first opens.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            foreach (var item in DownloadItem.all())
            {
                AddItem(item);
            }
            foreach (var item in MaterialDownloadItem.all())
            {
                flowLayoutPanel1.Controls.Add(item);
            }
            base.OnLoad(e);
        }

        /// <summary>
        /// A book row goes first and as wide as the list; a material row does both itself.
        /// </summary>
        private void AddItem(DownloadItem item)
        {
            item.Width = flowLayoutPanel1.ClientSize.Width - item.Margin.Horizontal;
            flowLayoutPanel1.Controls.Add(item);
            flowLayoutPanel1.Controls.SetChildIndex(item, 0);
        }

        void flowLayoutPanel1_ClientSizeChanged(object sender, EventArgs e)
        {
            foreach (Control c in flowLayoutPanel1.Controls)
            {
                if (c is DownloadItem)
                {
                    c.Width = flowLayoutPanel1.ClientSize.Width - c.Margin.Horizontal;
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
