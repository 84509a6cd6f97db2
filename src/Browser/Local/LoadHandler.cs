/*
 * Relays loading-state changes from CEF to the owning WebBrowserBase.
 */
using Xilium.CefGlue;

namespace GaldaVex.Browser.Local {
    internal class LoadHandler : CefLoadHandler
    {
        private WebBrowserBase _browser;

        public LoadHandler(WebBrowserBase browser)
        {
            _browser = browser;
        }

        protected override void OnLoadingStateChange(CefBrowser browser, bool isLoading, bool canGoBack, bool canGoForward)
        {
            // The same Client, and so this handler, also serves popups such as the dev-tools
            // browser; this check keeps their events from changing the wrapper's state.
            if (_browser.Browser.IsSame(browser))
            {
                _browser.OnLoadingStateChange(isLoading, canGoBack, canGoForward);
            }
        }
    }

}
