/*
 * When a renderer process ends, logs the termination status to the error log file and reloads the
 * affected browser.
 */
using GaldaVex.Lib;
using Xilium.CefGlue;

namespace GaldaVex.Browser.Local {
	class RequestHandler : CefRequestHandler {
        

		protected override void OnRenderProcessTerminated(CefBrowser browser, CefTerminationStatus status){
            Log.log("RequestHandler::OnRenderProcessTerminated:"+status+"\r\n","_err.txt");
            browser.Reload();
		}
	}
}
