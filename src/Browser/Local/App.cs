/*
 * CEF application hook that registers one custom URL scheme and adds a no-proxy switch to the
 * command line. It hands CEF a single render-process handler and a single browser-process handler,
 * both created along with the App.
 */
using Xilium.CefGlue;
using GaldaVex.Browser.Remote;

namespace GaldaVex.Browser.Local {
    internal sealed class App : CefApp
    {

        private RenderProcessHandler _renderProcessHandler = new RenderProcessHandler();
        private BrowserProcessHandler _browserProcessHandler = new BrowserProcessHandler();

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
            // Appended whatever processType is, so the browser process and child processes alike
            // start without a proxy server.
            commandLine.AppendSwitch("no-proxy-server");
        }

        protected override CefBrowserProcessHandler GetBrowserProcessHandler()
        {
            return _browserProcessHandler;
        }
    }
}
