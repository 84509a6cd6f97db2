using System;
using System.Drawing;
using System.Windows.Forms;
using GaldaVex.Browser;
using Xilium.CefGlue;

namespace GaldaVex
{
    /// <summary>
    /// The main window: the store page in a Browser.Remote.WebBrowser filling the form. Its
    /// handle, and so the browser, is made in the constructor, before the form is shown.
    /// </summary>
    public class MainForm : Form
    {
        private Browser.Remote.WebBrowser webBrowser1;
        private bool ready;
        private Rectangle normalBounds;

        /// <summary>
        /// Raised once, on this form's thread, when the browser has been created and its first
        /// page has finished loading.
        /// </summary>
        public event EventHandler Ready;

        public MainForm(string url)
        {
            this.webBrowser1 = new Browser.Remote.WebBrowser();
            this.webBrowser1.Dock = DockStyle.Fill;
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.StartUrl = url;
            this.webBrowser1.LoadingStateChanged += webBrowser1_LoadingStateChanged;
            this.webBrowser1.TitleChanged += webBrowser1_TitleChanged;

            this.ClientSize = new Size(1024, 700);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Controls.Add(this.webBrowser1);
            this.Name = "MainForm";

            // The form's handle first, then the browser control's, whose OnHandleCreated creates
            // the browser.
            IntPtr handle = this.Handle;
            handle = this.webBrowser1.Handle;
        }

        void webBrowser1_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            if (e.Loading || ready || webBrowser1.Browser == null)
            {
                return;
            }
            BeginInvoke(new Action(OnReady));
        }

        private void OnReady()
        {
            if (ready)
            {
                return;
            }
            ready = true;
            if (Ready != null)
            {
                Ready(this, EventArgs.Empty);
            }
            var message = CefProcessMessage.Create("check_web_version");
            webBrowser1.Browser.SendProcessMessage(CefProcessId.Renderer, message);
        }

        void webBrowser1_TitleChanged(object sender, EventArgs e)
        {
            if (IsDisposed || Disposing)
            {
                return;
            }
            BeginInvoke(new Action(() => this.Text = webBrowser1.Title));
        }

        /// <summary>
        /// The renderer runs XXT_openFromExternal with the link ("id|param"); the window comes
        /// forward.
        /// </summary>
        public void ProcessWeblink(string link)
        {
            var message = CefProcessMessage.Create("weblink");
            message.Arguments.SetString(0, link);
            webBrowser1.Browser.SendProcessMessage(CefProcessId.Renderer, message);

            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            Activate();
        }

        /// <summary>
        /// 1, the page's window_mode at start, is the normal window; any other value fills the
        /// screen without a border, and 1 gives the window its place back.
        /// </summary>
        public void FullScreen(int flag)
        {
            if (flag == 1)
            {
                if (FormBorderStyle == FormBorderStyle.None)
                {
                    FormBorderStyle = FormBorderStyle.Sizable;
                    Bounds = normalBounds;
                }
            }
            else if (FormBorderStyle != FormBorderStyle.None)
            {
                WindowState = FormWindowState.Normal;
                normalBounds = Bounds;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = Screen.FromControl(this).Bounds;
            }
        }
    }
}
