/*
 * Connects one WebBrowserBase to CEF by building its handler objects once in the constructor and
 * handing them out through the Get*Handler overrides. It also receives messages sent from the
 * renderer process and acts on each one by its name. Those actions include starting downloads,
 * opening a URL in a popup browser, reporting which apps of a book are completed locally, and
 * minimizing or fullscreening open MainForm windows. Two static fields hold the book-id bookmark
 * and the download callback, and every Client instance shares them.
 */
using Xilium.CefGlue;
using GaldaVex.Browser.Local;
using LitJson;
using GaldaVex.Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Imaging;
using DL = GaldaVex.Lib.Downloads;

namespace GaldaVex.Browser.Remote
{
    /// <summary>
    /// Handler getters and message dispatch live on one object, so a popup created with this client
    /// gets the same handlers and the same message handling.
    /// </summary>
    internal sealed class Client:CefClient
    {
        #region Handlers
        /// <summary>
        /// Owning browser wrapper, passed to the handlers that call back into it; message handling
        /// also uses its NewDownload, BrowserSettings and Browser.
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
        #endregion
        /// <summary>
        /// Each handler is created here exactly once and reused for every getter call; the JS
        /// dialog, request and keyboard handlers do not receive the browser.
        /// </summary>
        public Client(WebBrowserBase browser)
        {
            _browser = browser;

            _displayHandler = new DisplayHandler(_browser);
            _lifeSpanHandler = new LifeSpanHandler(_browser);
            _contextMenuHandler = new ContextMenuHandler(_browser);
            _downloadHandler = new DownloadHandler(_browser);
            _JSDialogHandler = new JSDialogHandler();
            _loadHandler = new LoadHandler(_browser);
            _requestHandler = new RequestHandler();
            _keyboardHandler = new KeyboardHandler();
        }

        /// <summary>
        /// Checks the CEF thread ids in a fixed order and returns the name of the first one the
        /// caller is running on, or "not_cef" when none match.
        /// </summary>
        public static string CurrentProcess()
        {
            if (CefRuntime.CurrentlyOn(CefThreadId.UI))
            {
                return "UI";
            }
            else if (CefRuntime.CurrentlyOn(CefThreadId.Renderer))
            {
                return "Renderer";
            }
            else if (CefRuntime.CurrentlyOn(CefThreadId.ProcessLauncher))
            {
                return "ProcessLauncher";
            }
            else if (CefRuntime.CurrentlyOn(CefThreadId.IO))
            {
                return "IO";
            }
            else if (CefRuntime.CurrentlyOn(CefThreadId.File))
            {
                return "File";
            }
            else if (CefRuntime.CurrentlyOn(CefThreadId.FileUserBlocking))
            {
                return "FileUserBlocking";
            }
            else if (CefRuntime.CurrentlyOn(CefThreadId.DB))
            {
                return "DB";
            }
            else if (CefRuntime.CurrentlyOn(CefThreadId.Cache))
            {
                return "Cache";
            }
            return "not_cef";
        }

        #region CefClient Members

        protected override CefContextMenuHandler GetContextMenuHandler()
        {
            return _contextMenuHandler;
        }

        /// <summary>
        /// Defers to the base implementation, as the render, focus and geolocation getters below
        /// also do.
        /// </summary>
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
        #endregion
        #region local app
        /// <summary>
        /// Static so that the subscription to DL.AppDownloaded is made once for the whole process
        /// rather than once per request or per Client; the null check below relies on this.
        /// </summary>
        private static System.Action<DL.App> Downloads_AppDownloaded;
        /// <summary>
        /// Book id from the latest "lorlalix_getlocalapp" request; it is shared by all Client
        /// instances, so the download callback only pushes apps belonging to the book asked about
        /// most recently.
        /// </summary>
        private static string currentbookid;
        /// <summary>
        /// Returns false for an invalid message and for unknown names; only "download" returns
        /// true, because the other cases break and reach the final return false.
        /// </summary>
        protected override bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message)
        {
            if (message.IsValid == false)
            {
                return false;
            }
            switch (message.Name)
            {
                case "download":
                    _browser.NewDownload(message.Arguments.GetString(0));
                    return true;
                case "dev_tool":
                    // The first argument is loaded in a new top-level popup browser that uses this
                    // same client and the owner's browser settings.
                    string url = message.Arguments.GetString(0);

                    bool IsChromeless = false;
                    var windowInfo = CefWindowInfo.Create();
                    // Zero parent handle, so the popup has no owner window; the URL also becomes
                    // the window name.
                    windowInfo.SetAsPopup(IntPtr.Zero, null);
                    windowInfo.Name = url;

                    if (IsChromeless)
                    {
                        windowInfo.SetTransparentPainting(true);
                        windowInfo.Width = 500;
                        windowInfo.Height = 500;
                        windowInfo.StyleEx = Xilium.CefGlue.Platform.Windows.WindowStyleEx.WS_EX_COMPOSITED;
                    }

                    var settings = _browser.BrowserSettings;
                    CefBrowserHost.CreateBrowser(windowInfo, this, settings, url);
                    break;
                case "app_show":
                    break;
                case "lorlalix_download":
                    // A message with no arguments is ignored; otherwise the downloads form is
                    // shown before the JSON is handed to it.
                    if (message.Arguments.Count != 0)
                    {
                        string json = message.Arguments.GetString(0);
                        DownloadsForm.show();
                        DownloadsForm.newdownload(json);
                    }
                    break;
                case "lorlalix_material_download":
                    if (message.Arguments.Count != 0)
                    {
                        string json = message.Arguments.GetString(0);
                        DownloadsForm.show();
                        DownloadsForm.newmaterialdownload(json);
                    }
                    break;
                case "lorlalix_getlocalapp":
                    // Argument 0 is copied back as the reply's first argument so the caller can
                    // match the reply, and argument 1 is the book id; messages with fewer than two
                    // arguments are ignored.
                    if (message.Arguments.Count >= 2)
                    {
                        // The id is stored in currentbookid as well, so later download
                        // notifications are filtered against it.
                        string id = currentbookid = message.Arguments.GetString(1),localappids="";
                        if (DL.List.Contains(id))
                        {
                            var book = DL.List[id].book;
                            // Example: if a book's apps are a (completed), b (not) and c
                            // (completed), the list builds "\"a\",\"c\"," and the trim below turns
                            // it into ["a","c"]; an unknown book or one with no completed apps
                            // gives [].
                            foreach(var b in book.All)
                            {
                                if (b.Completed)
                                {
                                    localappids += string.Format("\"{0}\",", b.id);//appid
                                }
                            }
                        }
                        localappids = string.Format("[{0}]", localappids.TrimEnd(','));
                        // The reply goes to the renderer of the browser that sent the request.
                        var m = CefProcessMessage.Create("lorlalix_returnlocalapp");
                        m.Arguments.SetString(0, message.Arguments.GetString(0));
                        m.Arguments.SetString(1, localappids);
                        browser.SendProcessMessage(CefProcessId.Renderer, m);

                        // The subscription happens once; later requests only change currentbookid.
                        if (Downloads_AppDownloaded == null)
                        {
                            Downloads_AppDownloaded = new System.Action<DL.App>(delegate(DL.App app) 
                            {
                                if (currentbookid == app.bookId)
                                {
                                    // The pushed message sets only argument 1, a one-element array
                                    // holding the new app id. Because the delegate captures the
                                    // Client that first subscribed, it sends to that client's
                                    // _browser.Browser.
                                    var msg = CefProcessMessage.Create("lorlalix_returnlocalapp");
                                    msg.Arguments.SetString(1, string.Format("[\"{0}\"]", app.id));
                                    _browser.Browser.SendProcessMessage(CefProcessId.Renderer, msg);
                                }
                            });
                            DL.AppDownloaded += Downloads_AppDownloaded;
                        }
                    }
                    break;
                case "lorlalix_minimize":
                    // Every open MainForm that is not disposing gets the minimize.
                    foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms)
                    {
                        if (form is MainForm && !form.IsDisposed && !form.Disposing)
                        {
                            var outer = new System.Action<MainForm>(delegate(MainForm form2) 
                            {
                                if (form2 != null && !form2.IsDisposed && !form2.Disposing)
                                {
                                    form2.WindowState = System.Windows.Forms.FormWindowState.Minimized;
                                }
                            });
                            // When the message arrives off the form's UI thread, BeginInvoke
                            // queues the change onto that thread without waiting; the delegate
                            // checks disposal again because the form may close before it runs.
                            if (form.InvokeRequired)
                            {
                                form.BeginInvoke(outer, form);
                            }
                            else
                            {
                                outer(form as MainForm);
                            }
                        }
                    }
                    break;
                case "lorlalix_fullscreen":
                    // The integer is passed to MainForm.FullScreen unchanged; what each value
                    // means is decided there.
                    int flag = message.Arguments.GetInt(0);
                    foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms)
                    {
                        if (form is MainForm && !form.IsDisposed && !form.Disposing)
                        {
                            var outer = new System.Action<MainForm>(delegate(MainForm form2)
                            {
                                if (form2 != null && !form2.IsDisposed && !form2.Disposing)
                                {
                                    form2.FullScreen(flag);
                                }
                            });
                            if (form.InvokeRequired)
                            {
                                form.BeginInvoke(outer, form);
                            }
                            else
                            {
                                outer(form as MainForm);
                            }
                        }
                    }
                    break;
            }
            return false;
        }
        #endregion
    }
}
