/*
 * Forwards CEF browser lifetime events to the owning WebBrowserBase and replaces popup windows
 * with reader windows. Creation, close-request and pre-close notifications go straight to the
 * WebBrowserBase given to the constructor. A popup request is cancelled and turned into an
 * OpenReaderTask carrying the frame name, URL and requested geometry, posted to the CEF UI thread.
 */
using GaldaVex.Browser.Remote;
using Xilium.CefGlue;

namespace GaldaVex.Browser.Remote
{
    internal sealed class LifeSpanHandler : CefLifeSpanHandler
    {
        private WebBrowserBase _browser;

        public LifeSpanHandler(WebBrowserBase browser)
        {
            _browser = browser;
        }

        protected override void OnAfterCreated(CefBrowser browser)
        {
            _browser.OnAfterCreated(browser);
        }

        protected override void OnBeforeClose(CefBrowser browser)
        {
            _browser.OnBeforeClose(browser);
        }

        protected override bool OnBeforePopup(CefBrowser browser, CefFrame frame, string targetUrl, string targetFrameName, CefPopupFeatures popupFeatures, CefWindowInfo windowInfo, ref CefClient client, CefBrowserSettings settings, ref bool noJavascriptAccess)
        {
            var task = new OpenReaderTask(targetFrameName, targetUrl) { Width = popupFeatures.Width, Height = popupFeatures.Height, X = popupFeatures.X, Y = popupFeatures.Y };
            CefRuntime.PostTask(CefThreadId.UI, task);
            // Returning true cancels CEF's own popup, so only the reader window opened by the
            // posted task appears.
            return true;
        }

        protected override bool DoClose(CefBrowser browser)
        {
            _browser.DoClose(browser);
            // Returning false lets CEF go on with its standard close handling after the owner has
            // been told.
            return false;
        }
    }

    class OpenReaderTask : CefTask
    {
        string targetFrameName;
        string targetUrl;
        public int? Width = null;
        public int? Height = null;
        public int? X = null;
        public int? Y = null;

        public OpenReaderTask(string targetFrameName, string targetUrl)
        {
            this.targetFrameName = targetFrameName;
            this.targetUrl = targetUrl;
        }

        protected override void Execute()
        {
            var win = ReaderForm.Create(this.targetFrameName, this.targetUrl);

            if (win.Visible)
            {
                // The inner assignment yields true, so TopMost is set true and then false: an
                // already visible reader is raised above other windows without staying pinned, and
                // the geometry below is skipped.
                win.TopMost = !(win.TopMost = true);
                return;
            }

            win.Text = "阅读";
            win.Show();

            // Geometry is applied after Show and only for values the popup request supplied;
            // missing ones keep the form's defaults.
            if (this.Width != null)
            {
                win.Width = Width.Value;
            }

            if (Height != null)
            {
                win.Height = Height.Value;
            }

            if (X != null)
            {
                win.Left = X.Value;
            }

            if (Y != null)
            {
                win.Top = Y.Value;
            }
        }
    }
}
