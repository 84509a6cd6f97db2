// Stand-in for Xilium.CefGlue (CEF), written for GaldaVex: not the real library. No browser engine
// runs here. This file: the runtime, its UI and renderer threads, tasks, the app and its handlers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace Xilium.CefGlue
{
    public enum CefThreadId { UI, DB, File, FileUserBlocking, ProcessLauncher, Cache, IO, Renderer }

    public enum CefLogSeverity { Default, Verbose, Info, Warning, Error, Disable = 99 }

    public sealed class CefRuntimeException : Exception
    {
        public CefRuntimeException(string message) : base(message)
        {
        }
    }

    public sealed class CefMainArgs
    {
        public CefMainArgs(string[] args)
        {
            Args = args;
        }

        public string[] Args { get; }
    }

    public sealed class CefSettings
    {
        public string UserAgent { get; set; }
        public bool SingleProcess { get; set; }
        public bool MultiThreadedMessageLoop { get; set; }
        public CefLogSeverity LogSeverity { get; set; }
        public string LogFile { get; set; }
        public string Locale { get; set; }
        public string ResourcesDirPath { get; set; }
        public string CachePath { get; set; }
        public bool ReleaseDCheckEnabled { get; set; }
        public int RemoteDebuggingPort { get; set; }
        public bool NoSandbox { get; set; }
    }

    // One process plays both sides: CEF's UI thread (MultiThreadedMessageLoop) and the renderer
    // thread are threads of the stand-in's own, started by Initialize (again after Shutdown).
    public static class CefRuntime
    {
        private static readonly List<Tuple<string, string, CefSchemeHandlerFactory>> Factories = new List<Tuple<string, string, CefSchemeHandlerFactory>>();
        private static readonly List<string> Kept = new List<string>();
        internal static readonly List<CefBrowser> Browsers = new List<CefBrowser>();
        internal static CefSettings Settings;
        internal static CefApp App;
        internal static TaskThread UI;
        internal static TaskThread Renderer;
        internal static CefRenderProcessHandler RenderHandler;
        internal static int Posted;

        /// <summary>
        /// An empty body. CefGlue loads the native CEF library here and throws when it is missing
        /// or of another version.
        /// </summary>
        public static void Load()
        {
        }

        /// <summary>
        /// This is fixed at -1, the value CEF gives in the browser process, so a caller always
        /// carries on as the browser process and no sub-process is ever run.
        /// </summary>
        public static int ExecuteProcess(CefMainArgs args, CefApp application, IntPtr windowsSandboxInfo) => -1;

        public static void Initialize(CefMainArgs args, CefSettings settings, CefApp application, IntPtr windowsSandboxInfo)
        {
            Settings = settings;
            App = application;
            // A second call before Shutdown keeps the running threads and only swaps the settings,
            // app and render handler. CEF allows one Initialize per process.
            if (UI == null)
            {
                UI = new TaskThread("CEF UI", true);
                Renderer = new TaskThread("CEF Renderer", false);
            }
            RenderHandler = application?.GetRenderProcessHandler();
            if (application == null)
                return;
            application.OnBeforeCommandLineProcessing("", new CefCommandLine());
            application.OnRegisterCustomSchemes(new CefSchemeRegistrar());
            var browserHandler = application.GetBrowserProcessHandler();
            var render = RenderHandler;
            if (browserHandler != null)
                UI.Post(browserHandler.OnContextInitialized);
            if (render != null)
            {
                Renderer.Post(() =>
                {
                    render.OnRenderThreadCreated(new CefListValue());
                    render.OnWebKitInitialized();
                });
            }
        }

        // Forgets the browsers and what was registered, and ends the stand-in's threads.
        public static void Shutdown()
        {
            var ui = UI;
            var renderer = Renderer;
            UI = null;
            Renderer = null;
            RenderHandler = null;
            App = null;
            lock (Kept)
            {
                Factories.Clear();
                Kept.Clear();
            }
            CefBrowser[] browsers;
            lock (Browsers)
                browsers = Browsers.ToArray();
            foreach (var browser in browsers)
                browser.Stop();
            if (ui != null)
            {
                ui.Stop();
                renderer.Stop();
                ui.Join();
                renderer.Join();
            }
        }

        public static void DoMessageLoopWork()
        {
        }

        public static bool RegisterSchemeHandlerFactory(string schemeName, string domainName, CefSchemeHandlerFactory factory)
        {
            lock (Kept)
                Factories.Add(Tuple.Create(schemeName.ToLowerInvariant(), domainName ?? "", factory));
            return true;
        }

        internal static CefSchemeHandlerFactory FindFactory(string scheme, string host)
        {
            lock (Kept)
                return Factories.FindLast(f => f.Item1 == scheme && (f.Item2.Length == 0 || f.Item2 == host))?.Item3;
        }

        /// <summary>
        /// The entry is only added to the private Kept list, which nothing reads, so unlike CEF no
        /// cross-origin access changes.
        /// </summary>
        public static bool AddCrossOriginWhitelistEntry(string sourceOrigin, string targetProtocol, string targetDomain, bool allowTargetSubdomains)
        {
            lock (Kept)
                Kept.Add("whitelist " + sourceOrigin + " " + targetProtocol + "://" + targetDomain);
            return true;
        }

        /// <summary>
        /// The extension is recorded the same way, its JavaScript never runs and the handler is
        /// never called. The call is also accepted on any thread, whereas CEF takes it only on the
        /// renderer thread while WebKit is being initialized.
        /// </summary>
        public static bool RegisterExtension(string extensionName, string javascriptCode, CefV8Handler handler)
        {
            lock (Kept)
                Kept.Add("extension " + extensionName);
            return true;
        }

        // Only UI and Renderer are ever current.
        public static bool CurrentlyOn(CefThreadId threadId) => ThreadOf(threadId)?.IsCurrent ?? false;

        /// <summary>
        /// Only UI and Renderer take tasks here. Any other thread id, or any post after Shutdown,
        /// gives false, whereas CEF runs such tasks on its own threads of those names.
        /// </summary>
        public static bool PostTask(CefThreadId threadId, CefTask task) => ThreadOf(threadId)?.Post(task.Execute) ?? false;

        private static TaskThread ThreadOf(CefThreadId threadId) => threadId == CefThreadId.UI ? UI : threadId == CefThreadId.Renderer ? Renderer : null;

        internal static void Report(Exception e)
        {
            Console.Error.WriteLine("CEF stand-in: a handler or task threw: " + e);
        }
    }

    // A thread running what is posted to it, in order; an exception does not stop it. The UI one
    // runs a Windows Forms message loop, posted to through a never-shown main form (Mono ends a
    // loop run with no form only on the first thread that ran one).
    internal sealed class TaskThread
    {
        private readonly Thread _thread;
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly ManualResetEvent _exited = new ManualResetEvent(false);
        private HiddenForm _window;
        private ApplicationContext _loop;
        private volatile bool _stopped;

        public TaskThread(string name, bool ui)
        {
            var ready = new ManualResetEvent(false);
            _thread = new Thread(() =>
            {
                if (ui)
                {
                    _window = new HiddenForm();
                    _loop = new ApplicationContext(_window);
                    ready.Set();
                    Application.Run(_loop);
                    _window.Dispose();
                }
                else
                {
                    ready.Set();
                    foreach (var action in _queue.GetConsumingEnumerable())
                        RunSafe(action);
                }
                _exited.Set();
            }) { Name = name, IsBackground = true };
            if (ui)
                _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            ready.WaitOne();
        }

        public bool IsCurrent => Thread.CurrentThread == _thread;

        private static void RunSafe(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                CefRuntime.Report(e);
            }
        }

        // False once stopped. Uncounted posts are WaitForLoad's own markers.
        public bool Post(Action action, bool counted = true)
        {
            if (_stopped)
                return false;
            if (counted)
                Interlocked.Increment(ref CefRuntime.Posted);
            try
            {
                if (_window != null)
                    _window.BeginInvoke(new MethodInvoker(() => RunSafe(action)));
                else
                    _queue.Add(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        // Runs the function on this thread (at once when already on it) and waits for it.
        public T Call<T>(Func<T> func)
        {
            var result = default(T);
            if (IsCurrent)
            {
                RunSafe(() => result = func());
                return result;
            }
            var done = new ManualResetEvent(false);
            if (Post(() =>
            {
                try
                {
                    result = func();
                }
                finally
                {
                    done.Set();
                }
            }))
                WaitHandle.WaitAny(new WaitHandle[] { done, _exited });
            return result;
        }

        public void Call(Action action)
        {
            Call(() =>
            {
                action();
                return true;
            });
        }

        // Waits, pumping the caller's messages, until what was posted before has run.
        public bool Flush(DateTime deadline)
        {
            var done = new ManualResetEvent(false);
            return IsCurrent || !Post(() => done.Set(), false) || CefBrowser.Pump(() => done.WaitOne(0), deadline);
        }

        public void Stop()
        {
            if (_window != null)
                Post(_loop.ExitThread, false);
            _stopped = true;
            if (_window == null)
                _queue.CompleteAdding();
        }

        public void Join()
        {
            if (!IsCurrent)
                _thread.Join(2000);
        }
    }

    internal sealed class HiddenForm : Form
    {
        public HiddenForm()
        {
            CreateHandle();
        }

        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(false);
        }
    }

    public abstract class CefTask
    {
        protected internal abstract void Execute();
    }

    public sealed class CefTaskRunner
    {
        private readonly TaskThread _thread;

        internal CefTaskRunner(TaskThread thread)
        {
            _thread = thread;
        }

        public static CefTaskRunner GetForCurrentThread()
        {
            var ui = CefRuntime.UI;
            var renderer = CefRuntime.Renderer;
            return ui != null && ui.IsCurrent ? new CefTaskRunner(ui) : renderer != null && renderer.IsCurrent ? new CefTaskRunner(renderer) : null;
        }

        public bool PostTask(CefTask task) => _thread.Post(task.Execute);
    }

    public abstract class CefApp
    {
        protected internal virtual void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
        }

        protected internal virtual void OnRegisterCustomSchemes(CefSchemeRegistrar registrar)
        {
        }

        protected internal virtual CefBrowserProcessHandler GetBrowserProcessHandler() => null;

        protected internal virtual CefRenderProcessHandler GetRenderProcessHandler() => null;
    }

    public sealed class CefCommandLine
    {
        internal readonly List<string> Switches = new List<string>();

        internal CefCommandLine()
        {
        }

        public void AppendSwitch(string name)
        {
            Switches.Add(name);
        }
    }

    public sealed class CefSchemeRegistrar
    {
        internal readonly List<string> Schemes = new List<string>();

        internal CefSchemeRegistrar()
        {
        }

        /// <summary>
        /// The three flags are ignored and true always comes back. CEF uses them to set how the
        /// scheme's URLs are parsed, loaded and isolated.
        /// </summary>
        public bool AddCustomScheme(string schemeName, bool isStandard, bool isLocal, bool isDisplayIsolated)
        {
            Schemes.Add(schemeName);
            return true;
        }
    }

    public abstract class CefBrowserProcessHandler
    {
        protected internal virtual void OnContextInitialized()
        {
        }
    }

    public sealed class CefCookieManager
    {
        internal string[] SupportedSchemes;

        private CefCookieManager()
        {
        }

        public static CefCookieManager Global { get; } = new CefCookieManager();

        public void SetSupportedSchemes(params string[] schemes)
        {
            SupportedSchemes = schemes;
        }
    }
}
