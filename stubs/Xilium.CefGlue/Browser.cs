// Stand-in for Xilium.CefGlue (CEF), written for GaldaVex: not the real library. Browsers, their
// host and main frame, loading, and the plain view that shows a page's address, title and text.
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
    /// <summary>
    /// This stub has no members, so no option reaches a browser; the CefGlue class carries
    /// per-browser settings that CEF applies when it creates the browser.
    /// </summary>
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
        internal IntPtr Parent;

        private CefWindowInfo()
        {
        }

        public static CefWindowInfo Create() => new CefWindowInfo();

        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// In this stub StyleEx and TransparentPainting are only stored and nothing reads them,
        /// whereas CEF applies the window info's styles to the native window it creates.
        /// </summary>
        public WindowStyleEx StyleEx { get; set; }
        public bool TransparentPainting { get; set; }

        /// <summary>
        /// The rectangle is ignored in this stub because the view fills its parent, while CEF
        /// places the child window at the given bounds.
        /// </summary>
        public void SetAsChild(IntPtr parentHandle, CefRectangle rect)
        {
            Child = true;
            Parent = parentHandle;
        }

        public void SetAsPopup(IntPtr parentHandle, string name)
        {
            Child = false;
            Parent = parentHandle;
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

        // The browser and its view now; then, in order off the caller's thread, OnAfterCreated,
        // the renderer's OnBrowserCreated and the load of url. Nothing before Initialize.
        public static void CreateBrowser(CefWindowInfo windowInfo, CefClient client, CefBrowserSettings settings, string url)
        {
            // The settings argument is dropped in this stub, and the browser appears as a WinForms
            // control rather than a native CEF window.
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
            var parent = windowInfo.Child ? Control.FromHandle(windowInfo.Parent) : null;
            if (!windowInfo.Child)
                ui.Call(() => host._handle = BrowserView.OpenWindow(browser, windowInfo.Name, windowInfo.Width, windowInfo.Height, true));
            else if (parent != null && parent.InvokeRequired)
                parent.Invoke(new MethodInvoker(() => host._handle = BrowserView.DockIn(browser, parent)));
            else if (parent != null)
                host._handle = BrowserView.DockIn(browser, parent);
            browser.Enqueue(() =>
            {
                ui.Call(() => client.GetLifeSpanHandler()?.OnAfterCreated(browser));
                var render = CefRuntime.RenderHandler;
                if (render != null)
                    renderer.Call(() => render.OnBrowserCreated(browser));
            });
            if (!string.IsNullOrEmpty(url))
                browser.GetMainFrame().LoadUrl(url);
        }

        public CefBrowser GetBrowser() => _browser;

        public CefClient GetClient() => _browser.Client;

        public IntPtr GetWindowHandle() => _handle;

        public void ParentWindowWillClose()
        {
        }

        // On the UI thread: DoClose (true there keeps the browser unless force), OnBeforeClose; its view goes.
        public void CloseBrowser(bool force = false)
        {
            CefRuntime.UI?.Post(() =>
            {
                var life = _browser.Client.GetLifeSpanHandler();
                if (!_browser.Closed && !(life != null && life.DoClose(_browser) && !force))
                    Destroy();
            });
        }

        internal void Destroy()
        {
            if (_browser.Closed)
                return;
            _browser.Stop();
            _browser.Client.GetLifeSpanHandler()?.OnBeforeClose(_browser);
            var render = CefRuntime.RenderHandler;
            CefRuntime.Renderer?.Post(() =>
            {
                _browser.GetMainFrame().ReleaseContext(render);
                render?.OnBrowserDestroyed(_browser);
            });
            foreach (var view in _browser.Views())
                view.CloseView();
        }

        // The same plain view, in a top-level window titled by windowInfo.Name.
        public void ShowDevTools(CefWindowInfo windowInfo, CefClient client, CefBrowserSettings browserSettings)
        {
            // Unlike CEF, no DevTools page is shown here; client and browserSettings are ignored,
            // and because own is false, closing this window leaves the browser open.
            CefRuntime.UI?.Post(() => BrowserView.OpenWindow(_browser, windowInfo.Name, windowInfo.Width, windowInfo.Height, false));
        }

        // On the UI thread: the keyboard handler's OnPreKeyEvent, then OnKeyEvent unless that took the key.
        public void SendKeyEvent(CefKeyEvent keyEvent)
        {
            CefRuntime.UI?.Post(() =>
            {
                var handler = _browser.Client.GetKeyboardHandler();
                bool isKeyboardShortcut;
                if (handler != null && !handler.OnPreKeyEvent(_browser, keyEvent, IntPtr.Zero, out isKeyboardShortcut))
                    handler.OnKeyEvent(_browser, keyEvent, IntPtr.Zero);
            });
        }

        /// <summary>
        /// Stand-in only, for tests: what a right click on the view does with selectionText selected,
        /// then a pick of commandId (one not in the menu, or disabled, only dismisses it). Returns the
        /// menu the handler filled; the command runs after this returns (WaitForLoad waits for it).
        /// </summary>
        public CefMenuModel RunContextMenu(string selectionText, int commandId, CefEventFlags eventFlags)
        {
            var state = new CefContextMenuParams(selectionText);
            var model = CefRuntime.UI?.Call(() => BuildMenu(state)) ?? new CefMenuModel();
            EndMenu(state, model.IsEnabled(commandId) ? commandId : -1, eventFlags);
            return model;
        }

        internal void ShowContextMenu(BrowserView view, string selectionText, Point at)
        {
            var state = new CefContextMenuParams(selectionText);
            CefRuntime.UI?.Post(() =>
            {
                var model = BuildMenu(state);
                if (model.Count == 0)
                    EndMenu(state, -1, CefEventFlags.None);
                else
                    BrowserView.Run(view, () => view.ShowMenu(model, state, at));
            });
        }

        private CefMenuModel BuildMenu(CefContextMenuParams state)
        {
            var model = new CefMenuModel();
            _browser.Client.GetContextMenuHandler()?.OnBeforeContextMenu(_browser, _browser.GetMainFrame(), state, model);
            return model;
        }

        // On the UI thread: OnContextMenuCommand (unless commandId is -1), then OnContextMenuDismissed.
        internal void EndMenu(CefContextMenuParams state, int commandId, CefEventFlags eventFlags)
        {
            CefRuntime.UI?.Post(() =>
            {
                var handler = _browser.Client.GetContextMenuHandler();
                if (commandId != -1)
                    handler?.OnContextMenuCommand(_browser, _browser.GetMainFrame(), state, commandId, eventFlags);
                handler?.OnContextMenuDismissed(_browser, _browser.GetMainFrame());
            });
        }

        // window.open, on the UI thread: OnBeforePopup, then a popup browser unless cancelled.
        internal void OpenPopup(string url, string name, CefPopupFeatures features)
        {
            var info = CefWindowInfo.Create();
            info.SetAsPopup(_handle, name);
            info.Width = features.Width ?? 0;
            info.Height = features.Height ?? 0;
            var client = _browser.Client;
            var noJavascriptAccess = false;
            var life = client.GetLifeSpanHandler();
            if (!_browser.Closed && !(life != null && life.OnBeforePopup(_browser, _browser.GetMainFrame(), url, name, features, info, ref client, new CefBrowserSettings(), ref noJavascriptAccess)))
                Create(info, client, url, true);
        }
    }

    public sealed class CefBrowser
    {
        private static int _lastId;
        private readonly CefBrowserHost _host;
        private readonly CefFrame _frame;
        private readonly TaskThread _loader;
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
            _loader = new TaskThread("CEF browser " + Identifier, false);
            lock (CefRuntime.Browsers)
                CefRuntime.Browsers.Add(this);
        }

        public int Identifier { get; }

        public bool IsPopup { get; }

        public bool HasDocument { get; internal set; }

        public CefBrowserHost GetHost() => _host;

        public CefFrame GetMainFrame() => _frame;

        public bool IsSame(CefBrowser that) => ReferenceEquals(this, that);

        // Ends the load in progress and those queued before now, each with OnLoadError(Aborted).
        public void StopLoad()
        {
            Interlocked.Increment(ref StopCount);
            CurrentRequest?.Abort();
        }

        public void Reload()
        {
            _frame.Reload();
        }

        /// <summary>
        /// Identical to Reload in this stub, which has no cache, whereas CEF's ReloadIgnoreCache
        /// reloads while bypassing the cache.
        /// </summary>
        public void ReloadIgnoreCache()
        {
            _frame.Reload();
        }

        // To Browser: the client's OnProcessMessageReceived, on the UI thread. To Renderer: the
        // render process handler's, on the renderer thread. True when sent.
        public bool SendProcessMessage(CefProcessId targetProcess, CefProcessMessage message)
        {
            var render = CefRuntime.RenderHandler;
            if (targetProcess == CefProcessId.Browser)
                return CefRuntime.UI?.Post(() => Client.OnProcessMessageReceived(this, CefProcessId.Renderer, message)) ?? false;
            return CefRuntime.Renderer?.Post(() => render?.OnProcessMessageReceived(this, CefProcessId.Browser, message)) ?? false;
        }

        /// <summary>
        /// Stand-in only, for tests: waits until this browser's loads are done and what was posted to
        /// the UI and renderer threads meanwhile has run, pumping the caller's messages. Not for use
        /// on the UI or the renderer thread. False on timeout.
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

        internal void Enqueue(Action action)
        {
            Interlocked.Increment(ref _pending);
            Interlocked.Increment(ref CefRuntime.Posted);
            if (!_loader.Post(() =>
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
            _loader.Stop();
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

        internal BrowserView[] Views()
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
        }

        /// <summary>
        /// Always true in this stub, which keeps a single frame per browser; in CEF, a page's
        /// sub-frames report false.
        /// </summary>
        public bool IsMain => true;

        public bool IsValid => !_browser.Closed;

        public string Url { get; private set; } = "";

        public void LoadUrl(string url)
        {
            Navigate(url, null);
        }

        public void LoadString(string stringVal, string url)
        {
            Navigate(url, stringVal);
        }

        // No script runs: the code goes to ExecutedScripts.
        public void ExecuteJavaScript(string code, string url, int line)
        {
            AddScript(code);
        }

        // The V8 context of the document shown (null before the first), for a test that plays the page.
        public CefV8Context GetV8Context() => _context;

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
            if (Url.Length > 0)
                Navigate(Url, null);
        }

        private void Navigate(string url, string html)
        {
            var stop = Volatile.Read(ref _browser.StopCount);
            _browser.Enqueue(() => Load(url, html, stop));
        }

        private void OnUI(Action action)
        {
            CefRuntime.UI?.Call(() =>
            {
                if (!_browser.Closed)
                    action();
            });
        }

        // On the browser's loading thread; the handlers' calls go to the UI thread, the renderer's to the renderer thread.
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
                load?.OnLoadingStateChange(browser, true, _index > 0, _index < _history.Count - 1);
                display?.OnAddressChange(browser, this, url);
            });
            var resource = new Resource { Url = url, Html = html };
            if (html == null)
            {
                var request = new CefRequest(url);
                var cancel = false;
                if (requests != null)
                    OnUI(() => cancel = requests.OnBeforeResourceLoad(browser, this, request));
                resource = cancel ? Resource.Failure(url, CefErrorCode.Aborted, "ERR_ABORTED") : Resource.Fetch(browser, this, request, stopped);
            }
            if (stopped())
                resource = Resource.Failure(url, CefErrorCode.Aborted, "ERR_ABORTED");
            if (resource.Error != CefErrorCode.None)
            {
                OnUI(() => load?.OnLoadError(browser, this, resource.Error, resource.ErrorText, url));
            }
            else if (resource.Download)
            {
                OnUI(() =>
                {
                    var item = new CefDownloadItem(resource.Url);
                    var downloads = browser.Client.GetDownloadHandler();
                    downloads?.OnBeforeDownload(browser, item, Path.GetFileName(new Uri(resource.Url).LocalPath), new CefBeforeDownloadCallback());
                    downloads?.OnDownloadUpdated(browser, item, new CefDownloadItemCallback(item));
                });
            }
            else
            {
                Commit(resource);
                OnUI(() => display?.OnTitleChange(browser, browser.Title));
            }
            OnUI(() => load?.OnLoadingStateChange(browser, false, _index > 0, _index < _history.Count - 1));
        }

        // The document replaces the old one, with a new V8 context made on the renderer thread.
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
            var render = CefRuntime.RenderHandler;
            CefRuntime.Renderer?.Call(() =>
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
            foreach (var view in browser.Views())
                view.ShowPage();
        }

        // On the renderer thread: OnContextReleased for the current context, invalid from then on.
        internal void ReleaseContext(CefRenderProcessHandler render)
        {
            var context = _context;
            _context = null;
            if (context == null)
                return;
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

    // The plain view of a browser: its address and title above its document's text.
    internal sealed class BrowserView : Panel
    {
        private readonly CefBrowser _browser;
        private readonly Label _address = new Label { Dock = DockStyle.Top, Height = 40 };
        private readonly TextBox _text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, ContextMenu = new ContextMenu() };
        private Form _window;

        private BrowserView(CefBrowser browser)
        {
            _browser = browser;
            Dock = DockStyle.Fill;
            _text.KeyDown += (sender, e) => _browser.GetHost().SendKeyEvent(new CefKeyEvent { EventType = CefKeyEventType.RawKeyDown, WindowsKeyCode = (int)e.KeyCode, Modifiers = FlagsOf(ModifierKeys) });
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

        internal static IntPtr DockIn(CefBrowser browser, Control parent)
        {
            var view = new BrowserView(browser);
            parent.Controls.Add(view);
            view.BringToFront();
            return view.Handle;
        }

        // On the UI thread: the view in a top-level window; closing the browser's own window closes the browser.
        internal static IntPtr OpenWindow(CefBrowser browser, string name, int width, int height, bool own)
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

        private static CefEventFlags FlagsOf(Keys keys)
        {
            return ((keys & Keys.Control) != 0 ? CefEventFlags.ControlDown : 0)
                | ((keys & Keys.Shift) != 0 ? CefEventFlags.ShiftDown : 0)
                | ((keys & Keys.Alt) != 0 ? CefEventFlags.AltDown : 0);
        }

        // On the view's thread: the handler's menu; a pick or a dismissal goes back to the UI thread.
        internal void ShowMenu(CefMenuModel model, CefContextMenuParams state, Point at)
        {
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
                if (e.ClickedItem.Enabled && e.ClickedItem.Tag is int)
                    _browser.GetHost().EndMenu(state, (int)e.ClickedItem.Tag, FlagsOf(ModifierKeys));
            };
            menu.Closed += (sender, e) =>
            {
                if (e.CloseReason != ToolStripDropDownCloseReason.ItemClicked)
                    _browser.GetHost().EndMenu(state, -1, CefEventFlags.None);
            };
            menu.Show(_text, at);
        }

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
        /// <summary>
        /// Only three extended window styles are defined in this stub, while the CefGlue enum holds
        /// the full Win32 set.
        /// </summary>
        WS_EX_TRANSPARENT = 0x00000020,
        WS_EX_APPWINDOW = 0x00040000,
        WS_EX_COMPOSITED = 0x02000000,
    }
}

namespace Xilium.CefGlue.Interop
{
    internal static class libcef
    {
        internal const string DllName = "libcef";
    }
}
