/*
 * Sets up the CEF application: every process registers the custom scheme and runs without a proxy,
 * and CEF gets the one render-process and one browser-process handler created with the app.
 */
using Xilium.CefGlue;
using GaldaVex.Lib;
namespace GaldaVex.Browser.Remote
{
    internal sealed class App : CefApp
    {
        private RenderProcessHandler _renderProcessHandler = new RenderProcessHandler();
        BrowserProcessHandler _browserProcessHandler = new BrowserProcessHandler();
        protected override void OnRegisterCustomSchemes(CefSchemeRegistrar registrar)
        {
            registrar.AddCustomScheme("xxt", true, false, false);
        }

        protected override CefRenderProcessHandler GetRenderProcessHandler()
        {
            return _renderProcessHandler;
        }
        protected override void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
            // processType is ignored, so the browser process and every subprocess get this switch.
            commandLine.AppendSwitch("no-proxy-server");
        }
        protected override CefBrowserProcessHandler GetBrowserProcessHandler()
        {
            return _browserProcessHandler;
        }
    }
}
