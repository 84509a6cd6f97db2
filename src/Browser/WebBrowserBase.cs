using System;
using System.Windows.Forms;
using Xilium.CefGlue;

namespace GaldaVex.Browser
{
    /// <summary>
    /// The control that hosts one CEF browser. The subclass creates the browser when its handle is
    /// created; the client's handlers report back through the internal On* methods. Those run on
    /// CEF's UI thread, and so do the events raised from them: a subscriber that touches its form
    /// marshals with BeginInvoke.
    /// </summary>
    public abstract class WebBrowserBase : Control
    {
        protected CefBrowserSettings _browserSettings;
        private bool _closing;

        protected WebBrowserBase()
        {
            StartUrl = "about:blank";
            _browserSettings = new CefBrowserSettings();
        }

        public string StartUrl { get; set; }

        public CefBrowserSettings BrowserSettings
        {
            get { return _browserSettings; }
        }

        /// <summary>
        /// The browser made for this control; null until CEF reports it created.
        /// </summary>
        public CefBrowser Browser { get; private set; }

        public string Address { get; private set; }

        public string Title { get; private set; }

        public event EventHandler AddressChanged;

        public event EventHandler TitleChanged;

        public event EventHandler<StatusMessageEventArgs> StatusMessage;

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        /// <summary>
        /// Popups made with the same client are created later and are not kept: the first browser
        /// is this control's own.
        /// </summary>
        internal void OnAfterCreated(CefBrowser browser)
        {
            if (Browser == null)
            {
                Browser = browser;
            }
        }

        /// <summary>
        /// The browser is kept, so handlers still called for its popups can compare against it.
        /// </summary>
        internal void OnBeforeClose(CefBrowser browser)
        {
        }

        /// <summary>
        /// CEF's default for a browser in a child window, which the handlers keep by returning
        /// false: the top-level window is asked to close, as when the page calls window.close().
        /// A close started by disposing this control goes no further.
        /// </summary>
        internal void DoClose(CefBrowser browser)
        {
            if (_closing || Browser == null || !Browser.IsSame(browser) || IsDisposed)
            {
                return;
            }
            BeginInvoke(new Action(() =>
            {
                var form = FindForm();
                if (form != null)
                {
                    form.Close();
                }
            }));
        }

        internal void OnAddressChange(string url)
        {
            Address = url;
            if (AddressChanged != null)
            {
                AddressChanged(this, EventArgs.Empty);
            }
        }

        internal void OnStatusMessage(string value)
        {
            if (StatusMessage != null)
            {
                StatusMessage(this, new StatusMessageEventArgs(value));
            }
        }

        /// <summary>
        /// Only the title of this control's own browser counts; popups share the handler.
        /// </summary>
        internal void OnTitleChange(CefBrowser browser, string title)
        {
            if (Browser == null || !Browser.IsSame(browser))
            {
                return;
            }
            Title = title;
            if (TitleChanged != null)
            {
                TitleChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// False leaves the tooltip to CEF.
        /// </summary>
        internal bool OnTooltip(string text)
        {
            return false;
        }

        internal void OnLoadingStateChange(bool isLoading, bool canGoBack, bool canGoForward)
        {
            if (LoadingStateChanged != null)
            {
                LoadingStateChanged(this, new LoadingStateChangedEventArgs(isLoading, canGoBack, canGoForward));
            }
        }

        public abstract void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model);

        public abstract bool OnContextMenuCommand(CefBrowser browser, CefFrame frame, CefContextMenuParams state, int commandId, CefEventFlags eventFlags);

        public abstract void OnContextMenuDismissed(CefBrowser browser, CefFrame frame);

        public abstract void NewDownload(string url);

        protected override void Dispose(bool disposing)
        {
            if (disposing && Browser != null && !_closing)
            {
                _closing = true;
                Browser.GetHost().CloseBrowser(true);
            }
            base.Dispose(disposing);
        }
    }
}
