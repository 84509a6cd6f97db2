/*
 * A WinForms control that hosts a CEF browser as a child window, created once the control's handle
 * exists. In the designer it instead paints a dashed placeholder showing StartUrl.
 * ContextMenuHandler clears CEF's default menu and delegates to WebBrowserBase's
 * OnBeforeContextMenu and OnContextMenuCommand, which WebBrowser overrides to build its own items
 * and run them. DisplayHandler forwards address, status, title and tooltip events to the
 * WebBrowserBase.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using GaldaVex.Lib;
using Xilium.CefGlue;
using Xilium.CefGlue.Platform.Windows;

namespace GaldaVex.Browser.Remote
{
    public sealed class WebBrowser : WebBrowserBase
    {
        /// <summary>
        /// Guards the design-mode Paint subscription, since OnHandleCreated can run again when the
        /// handle is recreated and would otherwise add a second handler.
        /// </summary>
        private bool _handleCreated;

        public WebBrowser()
        {
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            if (DesignMode)
            {
                if (!_handleCreated) Paint += PaintInDesignMode;
            }
            else
            {
                // The browser window is a child of this control's handle, sized to the control's
                // size at this moment; transparent painting is set both through the property and
                // the setter.
                var info = CefWindowInfo.Create();
                info.SetAsChild(Handle, new CefRectangle { X = 0, Y = 0, Width = Width, Height = Height });
                info.TransparentPainting = true;
                info.SetTransparentPainting(true);
                info.StyleEx = WindowStyleEx.WS_EX_APPWINDOW | WindowStyleEx.WS_EX_TRANSPARENT;
                // The Client receives this control so its handlers can call back into it; settings
                // and StartUrl come from WebBrowserBase.
                var client = new Client(this);
                var settings = _browserSettings;

                CefBrowserHost.CreateBrowser(info, client, settings, StartUrl);
            }

            _handleCreated = true;
        }

        private void PaintInDesignMode(object sender, PaintEventArgs e)
        {
            var w = Width;
            var h = Height;

            // Nothing is drawn at one pixel or less, since the dashed border uses w - 1 and h - 1.
            // The second text line is offset by 1.25 times the font height.
            if (w > 1 && h > 1)
            {
                var foreground = new SolidBrush(ForeColor);
                var pen = new Pen(ForeColor);
                pen.DashStyle = DashStyle.Dash;
                e.Graphics.DrawRectangle(pen, 0, 0, w - 1, h - 1);

                var lineHeight = (int)(Font.GetHeight(e.Graphics) * 1.25);

                var x1 = 3;
                var y1 = 3;
                e.Graphics.DrawString("WebBrowser", Font, foreground, x1, y1);
                e.Graphics.DrawString(string.Format("StartUrl: {0}", StartUrl), Font, foreground, x1, y1 + lineHeight);

                foreground.Dispose();
                pen.Dispose();
            }
        }

        public override void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model)
        {
            // ContextMenuHandler clears the model before this runs, so these are the only items.
            // The copy item is added only when text is selected. The last item shows
            // Program.Version under id 0 and is disabled, so it is informational only.
            model.AddItem((int)ContextMenuCommand.DownloadManager, "下载管理...");
            model.AddItem((int)ContextMenuCommand.Refresh, "重新加载此页");
            if (state.ContextMenuType.HasFlag(CefContextMenuTypeFlags.Selection))
                model.AddItem((int)ContextMenuCommand.Copy, "复制文字");
            model.AddSeparator();
            model.AddItem((int)ContextMenuCommand.CheckUpdate, "检查更新...");
            model.AddItem(0, Program.Version);
            model.SetEnabled(0, false);
        }

        /// <summary>
        /// Returns false for every command. Refresh stops the current load first, and holding Ctrl
        /// reloads while bypassing the cache. CheckUpdate starts autoupdate.exe from the working
        /// directory only if that file exists; otherwise nothing happens.
        /// </summary>
        public override bool OnContextMenuCommand(CefBrowser browser, CefFrame frame, CefContextMenuParams state, int commandId, CefEventFlags eventFlags)
        {
            switch ((ContextMenuCommand)commandId)
            {
                case ContextMenuCommand.DevTools:
                    var host = browser.GetHost();
                    var info = CefWindowInfo.Create();
                    info.SetAsPopup(IntPtr.Zero, "DevTools");
                    host.ShowDevTools(info, host.GetClient(), new CefBrowserSettings());
                    break;

                case ContextMenuCommand.DownloadManager:
                    DownloadsForm.show();
                    break;

                case ContextMenuCommand.Refresh:
                    browser.StopLoad();
                    if (eventFlags.HasFlag(CefEventFlags.ControlDown))
                        browser.ReloadIgnoreCache();
                    else
                        browser.Reload();
                    break;

                case ContextMenuCommand.Copy:
                    Clipboard.SetText(state.SelectionText);
                    break;

                case ContextMenuCommand.CheckUpdate:
                    if (File.Exists("autoupdate.exe"))
                    {
                        Process.Start("autoupdate.exe");
                    }
                    break;
            }
            return false;
        }

        public override void OnContextMenuDismissed(CefBrowser browser, CefFrame frame)
        {
        }

        public override void NewDownload(string url)
        {
        }
    }

    internal sealed class DisplayHandler : CefDisplayHandler
    {
        WebBrowserBase _browser;
        public DisplayHandler(WebBrowserBase browser)
        {
            _browser = browser;
        }

        protected override void OnAddressChange(CefBrowser browser, CefFrame frame, string url)
        {
            // Address changes are forwarded only for the main frame of the control's own browser.
            // Status and tooltip are filtered to that browser too. Tooltips report as handled only
            // when OnTooltip agrees, and OnTooltip is not called for other browsers. Title changes
            // pass through for any browser, with the browser given along.
            if (_browser.Browser.IsSame(browser) && frame.IsMain)
                _browser.OnAddressChange(url);
        }

        protected override void OnStatusMessage(CefBrowser browser, string value)
        {
            if (_browser.Browser.IsSame(browser))
                _browser.OnStatusMessage(value);
        }

        protected override void OnTitleChange(CefBrowser browser, string title)
        {
            _browser.OnTitleChange(browser, title);
        }

        protected override bool OnTooltip(CefBrowser browser, string text)
        {
            return _browser.Browser.IsSame(browser) && _browser.OnTooltip(text);
        }
    }

    internal sealed class ContextMenuHandler : CefContextMenuHandler
    {
        WebBrowserBase _browser;

        public ContextMenuHandler(WebBrowserBase browser)
        {
            _browser = browser;
        }

        protected override void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model)
        {
            // Removing CEF's default items first means the menu holds only what WebBrowserBase
            // adds.
            model.Clear();
            _browser.OnBeforeContextMenu(browser, frame, state, model);
        }

        protected override bool OnContextMenuCommand(CefBrowser browser, CefFrame frame, CefContextMenuParams state, int commandId, CefEventFlags eventFlags)
        {
            return _browser.OnContextMenuCommand(browser, frame, state, commandId, eventFlags);
        }

        protected override void OnContextMenuDismissed(CefBrowser browser, CefFrame frame)
        {
            _browser.OnContextMenuDismissed(browser, frame);
        }
    }
}
