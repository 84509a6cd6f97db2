/*
 * Turns browser downloads into external launches: the download is accepted without a dialog and
 * then canceled on its first update, any popup without a document that started it is closed, and
 * an http or https URL is handed to the operating system to open.
 */
using Xilium.CefGlue;
using System;
using System.Diagnostics;




namespace GaldaVex.Browser.Remote
{
    internal sealed class DownloadHandler : CefDownloadHandler
    {
        private WebBrowserBase _browser;

        public DownloadHandler(WebBrowserBase browser)
        {
            _browser = browser;
        }

        protected override void OnBeforeDownload(CefBrowser browser, CefDownloadItem downloadItem, string suggestedName, CefBeforeDownloadCallback callback)
        {
            if (!downloadItem.IsValid) return;
            callback.Continue(string.Empty, false);
        }

        protected override void OnDownloadUpdated(CefBrowser browser, CefDownloadItem downloadItem, CefDownloadItemCallback callback)
        {
            if (_browser == null || _browser.IsDisposed) return;
            // Items already canceled are skipped, so an item this method has canceled does not go
            // through these steps again.
            if (downloadItem.IsCanceled) return;

            callback.Cancel();

            // A popup with no document was opened only for the download, so it is closed.
            if (browser.IsPopup && !browser.HasDocument)
            {
                browser.GetHost().ParentWindowWillClose();
                browser.GetHost().CloseBrowser(force: false);
            }

            Uri target;
            if (Uri.TryCreate(downloadItem.Url, UriKind.Absolute, out target)
                && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(target.AbsoluteUri);
            }
        }
    }
}
