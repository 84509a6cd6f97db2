/*
 * Passes loading-state changes for the owning browser on to its wrapper, and replaces failed page
 * loads with a local error page that offers a retry link.
 */
using System.Net;
using Xilium.CefGlue;

namespace GaldaVex.Browser.Remote
{
    internal class LoadHandler: CefLoadHandler
    {
        private WebBrowserBase _browser;
	    public LoadHandler(WebBrowserBase browser)
	    {
            _browser = browser;
	    }

        protected override void OnLoadingStateChange(CefBrowser browser, bool isLoading, bool canGoBack, bool canGoForward)
        {
            // Other browsers using this handler, such as popups, are ignored.
            if (_browser.Browser.IsSame(browser))
            {
                _browser.OnLoadingStateChange(isLoading, canGoBack, canGoForward);
            }
        }

        protected override void OnLoadError(CefBrowser browser, CefFrame frame, CefErrorCode errorCode, string errorText, string failedUrl)
        {
            // Aborted loads, such as a navigation cancelled by another one, keep their current
            // content instead of showing the error page.
            if (errorCode != CefErrorCode.Aborted)
            {
                // The page asks the user to check the network and retry. The failed URL is
                // HTML-encoded into the retry link and also used as the page URL, so the address
                // stays the failed one.
                frame.LoadString(string.Format("<html><style>body{{display: -webkit-box;-webkit-box-align: center;-webkit-box-orient: vertical;-webkit-box-pack: center;}}</style><body><div><h3>载入失败，请检查网络连接后重试。</h3><br />点击<a href='{0}'>重试</a> &nbsp; &nbsp; <a href='javascript:;' onclick='window.close()'>退出</a></div></body></html>", WebUtility.HtmlEncode(failedUrl)), failedUrl);
            }
            base.OnLoadError(browser, frame, errorCode, errorText, failedUrl);
        }
    }
}
