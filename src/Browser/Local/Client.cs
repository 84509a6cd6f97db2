/*
 * Per-browser CEF client that wires one WebBrowserBase wrapper to its event handlers and routes
 * messages from other processes. The constructor builds each handler once, passing the wrapper to
 * those that report back to it, and each Get override returns that same instance on every call.
 * Dialog, render, focus and geolocation requests fall through to the CefGlue base. Process
 * messages are dispatched by name: one opens a popup browser that reuses this client and the
 * wrapper's settings, and the other starts a download through the wrapper.
 */
using System;
using GaldaVex.Browser.Remote;
using Xilium.CefGlue;

namespace GaldaVex.Browser.Local {
	internal sealed class Client : CefClient {

	    /// <summary>
	    /// Wrapper this client serves; it is shared with the display, life-span, context-menu,
	    /// download and load handlers so their callbacks can reach it.
	    /// </summary>
	    private WebBrowserBase _browser;
	    private DisplayHandler _displayHandler;
		private LifeSpanHandler _lifeSpanHandler;
		private ContextMenuHandler _contextMenuHandler;
		private DownloadHandler _downloadHandler;
		private JSDialogHandler _JSDialogHandler;
	    private LoadHandler _loadHandler;
		private RequestHandler _requestHandler;
		private KeyboardHandler _keyboardHandler;


		public Client(WebBrowserBase browser){
		    _browser = browser;
            _displayHandler=new DisplayHandler(_browser);
            _lifeSpanHandler = new LifeSpanHandler(_browser);
            _contextMenuHandler=new ContextMenuHandler(_browser);
            _downloadHandler=new DownloadHandler(_browser);
            _JSDialogHandler=new JSDialogHandler();
            _loadHandler = new LoadHandler(_browser);
            _requestHandler=new RequestHandler();
			_keyboardHandler=new KeyboardHandler();
		}

	    /// <summary>
	    /// Names the CEF thread the caller runs on by testing thread ids in a fixed order and
	    /// returning the first match; off every listed thread it returns "not_cef". For example, a
	    /// call made on the UI thread yields "UI".
	    /// </summary>
	    public static string CurrentProcess(){
            if (CefRuntime.CurrentlyOn(CefThreadId.UI))
            {
                return "UI";
            }

            if (CefRuntime.CurrentlyOn(CefThreadId.Renderer))
            {
                return "Renderer";
            }

            if (CefRuntime.CurrentlyOn(CefThreadId.ProcessLauncher))
            {
                return "ProcessLauncher";
            }

            if (CefRuntime.CurrentlyOn(CefThreadId.IO))
            {
                return "IO";
            }

            if (CefRuntime.CurrentlyOn(CefThreadId.File))
            {
                return "File";
            }

            if (CefRuntime.CurrentlyOn(CefThreadId.FileUserBlocking))
            {
                return "FileUserBlocking";
            }

            if (CefRuntime.CurrentlyOn(CefThreadId.DB))
            {
                return "DB";
            }

            if (CefRuntime.CurrentlyOn(CefThreadId.Cache))
            {
                return "Cache";
            }

	        return "not_cef";
	    }

	    protected override CefContextMenuHandler GetContextMenuHandler()
	    {
            return _contextMenuHandler;
	    }

        protected override CefDialogHandler GetDialogHandler()
	    {
	        return base.GetDialogHandler();
	    }

        protected override CefDisplayHandler GetDisplayHandler()
	    {
            return _displayHandler;
	    }

        protected override CefDownloadHandler GetDownloadHandler()
	    {
	        return _downloadHandler;
	    }

        protected override CefJSDialogHandler GetJSDialogHandler()
	    {
	        return _JSDialogHandler;
	    }

        protected override CefKeyboardHandler GetKeyboardHandler()
	    {
	        return _keyboardHandler;
	    }

        protected override CefLifeSpanHandler GetLifeSpanHandler()
	    {
            return _lifeSpanHandler;
	    }

        protected override CefLoadHandler GetLoadHandler()
	    {
            return _loadHandler;
	    }

        protected override CefRenderHandler GetRenderHandler()
	    {
	        return base.GetRenderHandler();
	    }

        protected override CefRequestHandler GetRequestHandler()
	    {
	        return _requestHandler;
	    }

	    protected override CefFocusHandler GetFocusHandler()
	    {
	        return base.GetFocusHandler();
	    }

	    protected override CefGeolocationHandler GetGeolocationHandler()
	    {
	        return base.GetGeolocationHandler();
	    }

	    protected override bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message)
	    {
            // Invalid messages are reported as unhandled before any argument is read.
            if(message.IsValid == false)
            {
                return false;
            }
	        
            switch (message.Name)
            {
                case "dev_tool":
					// Argument 0 is the URL, which also becomes the popup window's name.
					var url=message.Arguments.GetString(0);
                    var windowInfo = CefWindowInfo.Create();
                    windowInfo.SetAsPopup(IntPtr.Zero, null);
                    windowInfo.Name = url;
                    // Passing this client sends the popup's callbacks to the same handler
                    // instances, including the load handler that filters by browser identity.
                    CefBrowserHost.CreateBrowser(
                        windowInfo,
                        this,
                        _browser.BrowserSettings,
                        url
                    );
                	// Breaks rather than returning, so this case reaches the final return and the
                	// message is reported as unhandled.
                	break;
				case "download":
					// Argument 0 goes to the wrapper's NewDownload as a string, and the message is
					// reported as handled.
					_browser.NewDownload(message.Arguments.GetString(0));
					return true;
            }
	        return false;
	    }
    }
}
