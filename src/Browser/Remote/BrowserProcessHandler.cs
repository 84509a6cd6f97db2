/*
 * Makes CEF's global cookie manager accept cookies for http, https and xxt once the browser
 * context exists.
 */
using Xilium.CefGlue;

namespace GaldaVex.Browser.Remote
{
    public sealed class BrowserProcessHandler : CefBrowserProcessHandler
	{
		protected override void OnContextInitialized()
		{
            //设置支持Cookie的协议
            CefCookieManager.Global.SetSupportedSchemes("http", "https", "xxt");
		}
	}
}
