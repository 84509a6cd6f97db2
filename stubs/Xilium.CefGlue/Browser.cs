// Stand-in for Xilium.CefGlue (CEF), written for GaldaVex: not the real library. Browsers, their
// host and main frame, navigation, and the plain view that shows a page's address, title and text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xilium.CefGlue.Platform.Windows;

namespace Xilium.CefGlue
{
    public sealed class CefBrowserSettings
    {
    }

    public struct CefRectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }

    public sealed class CefWindowInfo
    {
        internal bool Child;

        private CefWindowInfo()
        {
        }

        public static CefWindowInfo Create()
        {
            return new CefWindowInfo();
        }

        public IntPtr ParentHandle { get; set; }
        public string Name { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public WindowStyleEx StyleEx { get; set; }
        public bool TransparentPainting { get; set; }

        /// <summary>The view is docked in the control whose handle is given.</summary>
        public void SetAsChild(IntPtr parentHandle, CefRectangle rect)
        {
            Child = true;
            ParentHandle = parentHandle;
            X = rect.X;
            Y = rect.Y;
            Width = rect.Width;
            Height = rect.Height;
        }

        /// <summary>The view is in a top-level window of its own, titled by the name.</summary>
        public void SetAsPopup(IntPtr parentHandle, string name)
        {
            Child = false;
            ParentHandle = parentHandle;
            Name = name;
        }

        public void SetTransparentPainting(bool transparentPainting)
        {
            TransparentPainting = transparentPainting;
        }
    }

    public sealed class CefBrowserHost
    {
        private readonly CefBrowser _browser;
        private IntPtr _handle;

        internal CefBrowserHost(CefBrowser browser)
        {
            _browser = browser;
        }

        /// <summary>
        /// Makes the browser and its window, then (in order, off the caller's thread) the client's
        /// OnAfterCreated, the renderer's OnBrowserCreated and the load of url. Nothing before Initialize.
        /// </summary>
        public static void CreateBrowser(CefWindowInfo windowInfo, CefClient client, CefBrowserSettings settings, string url)
        {
            Create(windowInfo, client, url, false);
        }

        internal static void Create(CefWindowInfo windowInfo, CefClient client, string url, bool isPopup)
        {
            var ui = CefRuntime.UI;
            var renderer = CefRuntime.Renderer;
            if (ui == null)
                return;
            var browser = new CefBrowser(client, isPopup);
            var host = browser.GetHost();
            if (!windowInfo.Child)
            {
                ui.Call(() => host._handle = BrowserView.OpenWindow(browser, windowInfo.Name, windowInfo.Width, windowInfo.Height));
            }
            else
            {
                var parent = Control.FromHandle(windowInfo.ParentHandle);
                if (parent != null && parent.InvokeRequired)
                    parent.Invoke(new MethodInvoker(() => host._handle = BrowserView.DockIn(browser, parent)));
                else if (parent != null)
                    host._handle = BrowserView.DockIn(browser, parent);
            }
            browser.Enqueue(() =>
            {
                var life = client.GetLifeSpanHandler();
                if (life != null)
                    ui.Call(() => life.OnAfterCreated(browser));
                var render = CefRuntime.RenderHandler;
                if (render != null)
                    renderer.Call(() => render.OnBrowserCreated(browser));
            });
            if (!string.IsNullOrEmpty(url))
                browser.GetMainFrame().LoadUrl(url);
        }

        public CefBrowser GetBrowser()
        {
            return _browser;
        }

        public CefClient GetClient()
        {
            return _browser.Client;
        }

        public IntPtr GetWindowHandle()
        {
            return _handle;
        }

        public void ParentWindowWillClose()
        {
        }

        /// <summary>On the UI thread: DoClose (true there and not force keeps the browser), then OnBeforeClose; its window goes.</summary>
        public void CloseBrowser(bool force = false)
        {
            var ui = CefRuntime.UI;
            if (ui == null)
                return;
            ui.Post(() =>
            {
                if (_browser.Closed)
                    return;
                var life = _browser.Client.GetLifeSpanHandler();
                if (life != null && life.DoClose(_browser) && !force)
                    return;
                Destroy();
            });
        }

        internal void Destroy()
        {
            if (_browser.Closed)
                return;
            _browser.Stop();
            var life = _browser.Client.GetLifeSpanHandler();
            if (life != null)
                life.OnBeforeClose(_browser);
            var renderer = CefRuntime.Renderer;
            var render = CefRuntime.RenderHandler;
            if (renderer != null)
            {
                renderer.Post(() =>
                {
                    _browser.GetMainFrame().ReleaseContext(render);
                    if (render != null)
                        render.OnBrowserDestroyed(_browser);
                });
            }
            foreach (var view in _browser.ViewList())
                view.CloseView();
        }

        /// <summary>The same plain view, in a top-level window titled by windowInfo.Name.</summary>
        public void ShowDevTools(CefWindowInfo windowInfo, CefClient client, CefBrowserSettings browserSettings)
        {
            var ui = CefRuntime.UI;
            if (ui != null)
                ui.Post(() => BrowserView.OpenWindow(_browser, windowInfo.Name, windowInfo.Width, windowInfo.Height, false));
        }

        /// <summary>On the UI thread: the keyboard handler's OnPreKeyEvent, then OnKeyEvent unless that took it.</summary>
        public void SendKeyEvent(CefKeyEvent keyEvent)
        {
            var ui = CefRuntime.UI;
            if (ui == null)
                return;
            ui.Post(() =>
            {
                var handler = _browser.Client.GetKeyboardHandler();
                bool isKeyboardShortcut;
                if (handler != null && !handler.OnPreKeyEvent(_browser, keyEvent, IntPtr.Zero, out isKeyboardShortcut))
                    handler.OnKeyEvent(_browser, keyEvent, IntPtr.Zero);
            });
        }

        /// <summary>
        /// Stand-in only, for tests: what a right click on the view does with selectionText selected,
        /// then a pick of commandId (one not in the menu, or disabled, just dismisses it). Returns the
        /// menu the handler filled; the command runs after this returns (WaitForLoad waits for it).
        /// </summary>
        public CefMenuModel RunContextMenu(string selectionText, int commandId, CefEventFlags eventFlags)
        {
            var state = new CefContextMenuParams(selectionText);
            var model = new CefMenuModel();
            var ui = CefRuntime.UI;
            if (ui == null)
                return model;
            var handler = _browser.Client.GetContextMenuHandler();
            if (handler != null)
                ui.Call(() => handler.OnBeforeContextMenu(_browser, _browser.GetMainFrame(), state, model));
            if (model.IsEnabled(commandId))
                MenuCommand(state, commandId, eventFlags);
            else
                MenuDismissed();
            return model;
        }

        internal void ShowContextMenu(BrowserView view, string selectionText, Point at)
        {
            var ui = CefRuntime.UI;
            if (ui == null)
                return;
            ui.Post(() =>
            {
                var state = new CefContextMenuParams(selectionText);
                var model = new CefMenuModel();
                var handler = _browser.Client.GetContextMenuHandler();
                if (handler != null)
                    handler.OnBeforeContextMenu(_browser, _browser.GetMainFrame(), state, model);
                if (model.Count == 0)
                    MenuDismissed();
                else
                    BrowserView.Run(view, () => view.ShowMenu(model, state, at));
            });
        }

        internal void MenuCommand(CefContextMenuParams state, int commandId, CefEventFlags eventFlags)
        {
            CefRuntime.UI.Post(() =>
            {
                var handler = _browser.Client.GetContextMenuHandler();
                if (handler == null)
                    return;
                handler.OnContextMenuCommand(_browser, _browser.GetMainFrame(), state, commandId, eventFlags);
                handler.OnContextMenuDismissed(_browser, _browser.GetMainFrame());
            });
        }

        internal void MenuDismissed()
        {
            CefRuntime.UI.Post(() =>
            {
                var handler = _browser.Client.GetContextMenuHandler();
                if (handler != null)
                    handler.OnContextMenuDismissed(_browser, _browser.GetMainFrame());
            });
        }

        /// <summary>window.open, on the UI thread: OnBeforePopup, then a popup browser unless cancelled.</summary>
        internal void OpenPopup(string url, string name, CefPopupFeatures features)
        {
            if (_browser.Closed)
                return;
            var info = CefWindowInfo.Create();
            info.SetAsPopup(_handle, name);
            info.Width = features.Width ?? 0;
            info.Height = features.Height ?? 0;
            var client = _browser.Client;
            var settings = new CefBrowserSettings();
            var noJavascriptAccess = false;
            var life = client.GetLifeSpanHandler();
            if (life != null && life.OnBeforePopup(_browser, _browser.GetMainFrame(), url, name, features, info, ref client, settings, ref noJavascriptAccess))
                return;
            Create(info, client, url, true);
        }
    }

    public sealed class CefBrowser
    {
        private static int _lastId;
        private readonly CefBrowserHost _host;
        private readonly CefFrame _frame;
        private readonly TaskThread _worker;
        private readonly List<BrowserView> _views = new List<BrowserView>();
        private int _pending;
        internal readonly CefClient Client;
        internal volatile bool Closed;
        internal int StopCount;
        internal volatile WebRequest CurrentRequest;
        internal volatile string Title = "";

        internal CefBrowser(CefClient client, bool isPopup)
        {
            Client = client;
            IsPopup = isPopup;
            Identifier = Interlocked.Increment(ref _lastId);
            _host = new CefBrowserHost(this);
            _frame = new CefFrame(this);
            _worker = new TaskThread("CEF browser " + Identifier, false);
            lock (CefRuntime.Browsers)
                CefRuntime.Browsers.Add(this);
        }

        public int Identifier { get; private set; }

        /// <summary>True for a browser opened by a page's window.open.</summary>
        public bool IsPopup { get; private set; }

        public bool HasDocument { get; internal set; }

        public CefBrowserHost GetHost()
        {
            return _host;
        }

        public CefFrame GetMainFrame()
        {
            return _frame;
        }

        public bool IsSame(CefBrowser that)
        {
            return ReferenceEquals(this, that);
        }

        /// <summary>Stops the load in progress and any queued before now (OnLoadError with Aborted).</summary>
        public void StopLoad()
        {
            Interlocked.Increment(ref StopCount);
            var request = CurrentRequest;
            if (request != null)
                request.Abort();
        }

        public void Reload()
        {
            _frame.Reload();
        }

        public void ReloadIgnoreCache()
        {
            _frame.Reload();
        }

        /// <summary>
        /// Browser: the client's OnProcessMessageReceived on the UI thread. Renderer: the render
        /// process handler's, on the renderer thread. True when sent.
        /// </summary>
        public bool SendProcessMessage(CefProcessId targetProcess, CefProcessMessage message)
        {
            if (targetProcess == CefProcessId.Browser)
            {
                var ui = CefRuntime.UI;
                return ui != null && ui.Post(() => Client.OnProcessMessageReceived(this, CefProcessId.Renderer, message));
            }
            var renderer = CefRuntime.Renderer;
            var handler = CefRuntime.RenderHandler;
            return renderer != null && renderer.Post(() =>
            {
                if (handler != null)
                    handler.OnProcessMessageReceived(this, CefProcessId.Browser, message);
            });
        }

        /// <summary>
        /// Stand-in only, for tests: waits until this browser's loads are done and what was posted
        /// to the UI and renderer threads meanwhile has run, pumping the caller's messages. Not for
        /// the UI or the renderer thread. False on timeout.
        /// </summary>
        public bool WaitForLoad(int millisecondsTimeout)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(millisecondsTimeout);
            for (var round = 0; ; round++)
            {
                if (!Pump(() => Volatile.Read(ref _pending) == 0, deadline))
                    return false;
                var posted = Volatile.Read(ref CefRuntime.Posted);
                var ui = CefRuntime.UI;
                var renderer = CefRuntime.Renderer;
                if (ui == null)
                    return true;
                if (!ui.Flush(deadline) || !renderer.Flush(deadline))
                    return false;
                if (Volatile.Read(ref _pending) == 0 && (posted == Volatile.Read(ref CefRuntime.Posted) || round >= 5))
                    return true;
            }
        }

        internal static bool Pump(Func<bool> done, DateTime deadline)
        {
            while (!done())
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>Runs the action on this browser's own worker, after what was queued before.</summary>
        internal void Enqueue(Action action)
        {
            Interlocked.Increment(ref _pending);
            Interlocked.Increment(ref CefRuntime.Posted);
            if (!_worker.Post(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    Interlocked.Decrement(ref _pending);
                }
            }, false))
                Interlocked.Decrement(ref _pending);
        }

        internal void Stop()
        {
            Closed = true;
            StopLoad();
            _worker.Stop();
            lock (CefRuntime.Browsers)
                CefRuntime.Browsers.Remove(this);
        }

        internal void AddView(BrowserView view, bool add)
        {
            lock (_views)
            {
                if (add)
                    _views.Add(view);
                else
                    _views.Remove(view);
            }
        }

        internal BrowserView[] ViewList()
        {
            lock (_views)
                return _views.ToArray();
        }
    }

    public sealed class CefFrame
    {
        private readonly CefBrowser _browser;
        private readonly List<string> _scripts = new List<string>();
        private readonly List<string> _history = new List<string>();
        private int _index = -1;
        private CefV8Context _context;
        internal volatile string Text = "";

        internal CefFrame(CefBrowser browser)
        {
            _browser = browser;
            Url = "";
        }

        public bool IsMain
        {
            get { return true; }
        }

        public bool IsValid
        {
            get { return !_browser.Closed; }
        }

        /// <summary>The address of the document shown.</summary>
        public string Url { get; private set; }

        public void LoadUrl(string url)
        {
            Navigate(url, null);
        }

        public void LoadString(string stringVal, string url)
        {
            Navigate(url, stringVal);
        }

        /// <summary>No script runs: the code goes to ExecutedScripts.</summary>
        public void ExecuteJavaScript(string code, string url, int line)
        {
            AddScript(code);
        }

        /// <summary>The frame's current V8 context (null before the first document).</summary>
        public CefV8Context GetV8Context()
        {
            return _context;
        }

        /// <summary>Stand-in only: the scripts given to ExecuteJavaScript and to its contexts' TryEval, in order.</summary>
        public IList<string> ExecutedScripts
        {
            get
            {
                lock (_scripts)
                    return _scripts.ToArray();
            }
        }

        internal void AddScript(string code)
        {
            lock (_scripts)
                _scripts.Add(code);
        }

        internal void Reload()
        {
            var url = Url;
            if (url.Length > 0)
                Navigate(url, null);
        }

        private bool CanGoBack
        {
            get { return _index > 0; }
        }

        private bool CanGoForward
        {
            get { return _index < _history.Count - 1; }
        }

        private void Navigate(string url, string html)
        {
            var stop = Volatile.Read(ref _browser.StopCount);
            _browser.Enqueue(() => Load(url, html, stop));
        }

        private void OnUI(Action action)
        {
            var ui = CefRuntime.UI;
            if (ui != null)
            {
                ui.Call(() =>
                {
                    if (!_browser.Closed)
                        action();
                });
            }
        }

        private void Load(string url, string html, int stop)
        {
            var browser = _browser;
            Func<bool> stopped = () => browser.Closed || Volatile.Read(ref browser.StopCount) != stop;
            if (stopped())
                return;
            var load = browser.Client.GetLoadHandler();
            var display = browser.Client.GetDisplayHandler();
            var requests = browser.Client.GetRequestHandler();
            OnUI(() =>
            {
                if (load != null)
                    load.OnLoadingStateChange(browser, true, CanGoBack, CanGoForward);
                if (display != null)
                    display.OnAddressChange(browser, this, url);
            });
            Resource resource;
            if (html != null)
            {
                resource = new Resource { Url = url, Html = html };
            }
            else
            {
                var request = new CefRequest(url);
                var cancel = false;
                if (requests != null)
                    OnUI(() => cancel = requests.OnBeforeResourceLoad(browser, this, request));
                resource = cancel ? Resource.Failure(url, CefErrorCode.Aborted, "ERR_ABORTED") : Resource.Fetch(browser, this, request, stopped);
                while (resource.Redirect != null)
                {
                    request.Url = resource.Redirect;
                    resource = Resource.Fetch(browser, this, request, stopped);
                }
            }
            if (browser.Closed)
                return;
            if (stopped())
                resource = Resource.Failure(url, CefErrorCode.Aborted, "ERR_ABORTED");
            if (resource.Error != CefErrorCode.None)
            {
                OnUI(() =>
                {
                    if (load != null)
                        load.OnLoadError(browser, this, resource.Error, resource.ErrorText, url);
                });
            }
            else if (resource.Download)
            {
                OnUI(() =>
                {
                    var downloads = browser.Client.GetDownloadHandler();
                    if (downloads == null)
                        return;
                    var item = new CefDownloadItem(resource.Url);
                    downloads.OnBeforeDownload(browser, item, Path.GetFileName(new Uri(resource.Url).LocalPath), new CefBeforeDownloadCallback());
                    downloads.OnDownloadUpdated(browser, item, new CefDownloadItemCallback(item));
                });
            }
            else
            {
                Commit(resource);
                OnUI(() =>
                {
                    if (display != null)
                        display.OnTitleChange(browser, browser.Title);
                });
            }
            OnUI(() =>
            {
                if (load != null)
                    load.OnLoadingStateChange(browser, false, CanGoBack, CanGoForward);
            });
        }

        /// <summary>The document replaces the old one: a new V8 context for it on the renderer thread.</summary>
        private void Commit(Resource resource)
        {
            var browser = _browser;
            if (_index < 0 || _history[_index] != resource.Url)
            {
                _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                _history.Add(resource.Url);
                _index = _history.Count - 1;
            }
            Url = resource.Url;
            Text = Resource.TextOf(resource.Html);
            browser.Title = Resource.TitleOf(resource.Html) ?? resource.Url;
            browser.HasDocument = true;
            var renderer = CefRuntime.Renderer;
            var render = CefRuntime.RenderHandler;
            if (renderer != null)
            {
                renderer.Call(() =>
                {
                    ReleaseContext(render);
                    if (browser.Closed)
                        return;
                    var context = new CefV8Context(browser, this);
                    _context = context;
                    if (render != null && context.Enter())
                    {
                        try
                        {
                            render.OnContextCreated(browser, this, context);
                        }
                        finally
                        {
                            context.Exit();
                        }
                    }
                });
            }
            foreach (var view in browser.ViewList())
                view.ShowPage();
        }

        /// <summary>On the renderer thread: OnContextReleased for the current context, which is then no longer valid.</summary>
        internal void ReleaseContext(CefRenderProcessHandler render)
        {
            var context = _context;
            if (context == null)
                return;
            _context = null;
            if (render != null && context.Enter())
            {
                try
                {
                    render.OnContextReleased(_browser, this, context);
                }
                finally
                {
                    context.Exit();
                }
            }
            context.IsValid = false;
        }
    }

    /// <summary>The plain view of a browser: its address and title above the text of its document.</summary>
    internal sealed class BrowserView : Panel
    {
        private readonly CefBrowser _browser;
        private readonly Label _address;
        private readonly TextBox _text;
        private Form _window;

        private BrowserView(CefBrowser browser)
        {
            _browser = browser;
            Dock = DockStyle.Fill;
            _address = new Label { Dock = DockStyle.Top, Height = 40 };
            _text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, ContextMenu = new ContextMenu() };
            _text.KeyDown += (sender, e) => SendKey(CefKeyEventType.RawKeyDown, (int)e.KeyCode);
            _text.KeyUp += (sender, e) => SendKey(CefKeyEventType.KeyUp, (int)e.KeyCode);
            _text.KeyPress += (sender, e) => SendKey(CefKeyEventType.Char, e.KeyChar);
            _text.MouseUp += (sender, e) =>
            {
                if (e.Button == MouseButtons.Right)
                    _browser.GetHost().ShowContextMenu(this, _text.SelectedText, e.Location);
            };
            Controls.Add(_text);
            Controls.Add(_address);
            browser.AddView(this, true);
            Disposed += (sender, e) => browser.AddView(this, false);
        }

        /// <summary>On the parent's thread: the view docked in the parent.</summary>
        internal static IntPtr DockIn(CefBrowser browser, Control parent)
        {
            var view = new BrowserView(browser);
            parent.Controls.Add(view);
            view.BringToFront();
            return view.Handle;
        }

        /// <summary>On the UI thread: the view in a top-level window; closing the browser's own window closes the browser.</summary>
        internal static IntPtr OpenWindow(CefBrowser browser, string name, int width, int height, bool own = true)
        {
            var form = new Form { Text = name ?? "", ClientSize = new Size(width > 0 ? width : 800, height > 0 ? height : 600) };
            var view = new BrowserView(browser) { _window = form };
            form.Controls.Add(view);
            if (own)
            {
                form.FormClosed += (sender, e) =>
                {
                    view._window = null;
                    browser.GetHost().Destroy();
                };
            }
            form.Show();
            return form.Handle;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ShowPageNow();
        }

        /// <summary>From any thread: shows the browser's current page.</summary>
        internal void ShowPage()
        {
            Run(this, ShowPageNow);
        }

        private void ShowPageNow()
        {
            _address.Text = _browser.GetMainFrame().Url + "\r\n" + _browser.Title;
            _text.Text = _browser.GetMainFrame().Text;
        }

        internal void CloseView()
        {
            Run(this, () =>
            {
                if (_window != null)
                    _window.Close();
                else
                    Dispose();
            });
        }

        private void SendKey(CefKeyEventType type, int code)
        {
            _browser.GetHost().SendKeyEvent(new CefKeyEvent { EventType = type, WindowsKeyCode = code, Modifiers = FlagsOf(ModifierKeys) });
        }

        private static CefEventFlags FlagsOf(Keys keys)
        {
            var flags = CefEventFlags.None;
            if ((keys & Keys.Control) != 0)
                flags |= CefEventFlags.ControlDown;
            if ((keys & Keys.Shift) != 0)
                flags |= CefEventFlags.ShiftDown;
            if ((keys & Keys.Alt) != 0)
                flags |= CefEventFlags.AltDown;
            return flags;
        }

        /// <summary>On the view's thread: the handler's menu; a pick goes back to the UI thread.</summary>
        internal void ShowMenu(CefMenuModel model, CefContextMenuParams state, Point at)
        {
            var host = _browser.GetHost();
            var menu = new ContextMenuStrip();
            for (var i = 0; i < model.Count; i++)
            {
                var id = model.GetCommandIdAt(i);
                if (id == -1)
                    menu.Items.Add(new ToolStripSeparator());
                else
                    menu.Items.Add(new ToolStripMenuItem(model.GetLabelAt(i)) { Tag = id, Enabled = model.IsEnabled(id) });
            }
            menu.ItemClicked += (sender, e) =>
            {
                if (e.ClickedItem.Tag is int && e.ClickedItem.Enabled)
                    host.MenuCommand(state, (int)e.ClickedItem.Tag, FlagsOf(ModifierKeys));
            };
            menu.Closed += (sender, e) =>
            {
                if (e.CloseReason != ToolStripDropDownCloseReason.ItemClicked)
                    host.MenuDismissed();
            };
            menu.Show(_text, at);
        }

        /// <summary>Runs the action on the control's thread (now when already on it); nothing once it is gone.</summary>
        internal static void Run(Control control, Action action)
        {
            if (control.IsDisposed || !control.IsHandleCreated)
                return;
            if (!control.InvokeRequired)
            {
                action();
                return;
            }
            try
            {
                control.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}

namespace Xilium.CefGlue.Platform.Windows
{
    [Flags]
    public enum WindowStyleEx : uint
    {
        WS_EX_TRANSPARENT = 0x00000020,
        WS_EX_APPWINDOW = 0x00040000,
        WS_EX_COMPOSITED = 0x02000000,
    }
}

namespace Xilium.CefGlue.Interop
{
    /// <summary>The native CEF library's name; nothing here calls it.</summary>
    internal static class libcef
    {
        internal const string DllName = "libcef";
    }
}
