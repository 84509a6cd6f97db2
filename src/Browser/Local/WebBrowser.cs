/*
 * Hosts a CefGlue Chromium browser in a Windows Forms control. Once the window handle exists, the
 * designer gets a placeholder painter and a running app gets a browser created as a child window
 * of that handle. The menu overrides add a disabled version entry and open developer tools in a
 * popup.
 */
namespace GaldaVex.Browser.Local
{
    using GaldaVex.Browser;
    using WebBrowserBase = GaldaVex.Browser.WebBrowserBase;
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Drawing.Text;
    using System.Windows.Forms;
    using Xilium.CefGlue;
    using Xilium.CefGlue.Platform.Windows;

    public sealed class WebBrowser : WebBrowserBase
    {
        /// <summary>
        /// Set after the first handle creation, so a recreated handle does not subscribe the
        /// design-mode painter a second time.
        /// </summary>
        private bool _handleCreated;

        public WebBrowser()
        {
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            if (this.DesignMode)
            {
                if (!this._handleCreated)
                {
                    Paint += PaintInDesignMode;
                }
            }
            else
            {
                CefWindowInfo info = CefWindowInfo.Create();
                info.SetAsChild(Handle, new CefRectangle { X = 0, Y = 0, Width = Width, Height = Height });
                info.TransparentPainting = true;
                info.SetTransparentPainting(true);
                info.StyleEx = WindowStyleEx.WS_EX_TRANSPARENT | WindowStyleEx.WS_EX_APPWINDOW;

                Client client = new Client(this);

                CefBrowserHost.CreateBrowser(info, client, _browserSettings, StartUrl);
            }

            this._handleCreated = true;
        }

        private void PaintInDesignMode(object sender, PaintEventArgs e)
        {
            int width = Width;
            int height = Height;
            // At width or height 1 the border would shrink to zero size, so nothing is drawn.
            if (width > 1 && height > 1)
            {
                SolidBrush brush = new SolidBrush(ForeColor);
                Pen pen = new Pen(ForeColor);
                pen.DashStyle = DashStyle.Dash;
                e.Graphics.DrawRectangle(pen, 0, 0, width - 1, height - 1);
                // One and a quarter font heights per line: a 12-pixel font gives 15, so the URL
                // line is drawn at y = 18.
                int lineHeight = (int)(Font.GetHeight(e.Graphics) * 1.25);
                int x = 3;
                int y = 3;
                e.Graphics.DrawString("WebBrowser", Font, brush, x, y);
                e.Graphics.DrawString(string.Format("StartUrl: {0}", StartUrl), Font, brush, x, y + lineHeight);
                brush.Dispose();
                pen.Dispose();
            }
        }

        public override void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model)
        {
            // Item id 0 shows the program version; disabling it makes it a label that cannot be
            // chosen.
            model.AddItem(0, Program.Version);
            model.SetEnabled(0, false);
        }

        public override bool OnContextMenuCommand(CefBrowser browser, CefFrame frame, CefContextMenuParams state, int commandId, CefEventFlags eventFlags)
        {
            if (commandId == (int)ContextMenuCommand.DevTools)
            {
                CefBrowserHost host = browser.GetHost();
                CefWindowInfo info = CefWindowInfo.Create();
                // A zero parent handle makes the dev-tools window a top-level popup instead of a
                // child of this control.
                info.SetAsPopup(IntPtr.Zero, "DevTools");
                host.ShowDevTools(info, host.GetClient(), new CefBrowserSettings());
            }
            // Returning false leaves CEF's default handling in place for every command.
            return false;
        }

        public override void OnContextMenuDismissed(CefBrowser browser, CefFrame frame)
        {
        }

        public override void NewDownload(string url)
        {
        }
    }
}
