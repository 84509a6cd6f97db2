/*
 * Logs a renderer crash and reloads the browser, and adds a Chinese Accept-Language header to
 * every resource request.
 */
using Xilium.CefGlue;
using GaldaVex.Lib;

namespace GaldaVex.Browser.Remote
{
    internal class RequestHandler: CefRequestHandler
    {
        protected override void OnRenderProcessTerminated(CefBrowser browser, CefTerminationStatus status)
        {
            // The termination status is appended to _err.txt before the reload that restarts
            // rendering.
            Log.log("RequestHandler::OnRenderProcessTerminated:" + status.ToString()+ "\r\n", "_err.txt");
            browser.Reload();
        }

        protected override bool OnBeforeResourceLoad(CefBrowser browser, CefFrame frame, CefRequest request)
        {
            var coll = request.GetHeaderMap();
            // The header map is edited as a copy, so it has to be written back with SetHeaderMap
            // for the change to apply.
            coll.Add("Accept-Language","zh-CN,zh;q=0.8");
            request.SetHeaderMap(coll);
            return base.OnBeforeResourceLoad(browser, frame, request);
        }
    }
}
