/*
 * Serves every request on a registered custom scheme with a new ResourceHandler, whatever the
 * browser, frame or request.
 */
using Xilium.CefGlue;

namespace GaldaVex.Browser.Remote
{
    sealed class SchemeHandlerFactory : CefSchemeHandlerFactory
    {
        protected override CefResourceHandler Create(
            CefBrowser browser,
            CefFrame frame,
            string schemeName,
            CefRequest request)
        {
            return new ResourceHandler();
        }
    }
}
