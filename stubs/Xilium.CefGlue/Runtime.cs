// Stand-in for Xilium.CefGlue (CEF), written for GaldaVex: not the real library. No browser engine
// runs here; this file holds the runtime, its threads and tasks, the app and its process handlers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace Xilium.CefGlue
{
    public enum CefThreadId
    {
        UI,
        DB,
        File,
        FileUserBlocking,
        ProcessLauncher,
        Cache,
        IO,
        Renderer,
    }

    public enum CefLogSeverity
    {
        Default,
        Verbose,
        Info,
        Warning,
        Error,
        Disable = 99,
    }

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

        public string[] Args { get; private set; }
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

    /// <summary>
    /// One process plays both sides: the browser's UI thread and the renderer thread are threads of
    /// the stand-in's own (CEF with MultiThreadedMessageLoop).
    /// </summary>
    public static class CefRuntime
    {
        private static readonly object Sync = new object();
        private static readonly List<Tuple<string, string, CefSchemeHandlerFactory>> Factories = new List<Tuple<string, string, CefSchemeHandlerFactory>>();
        private static readonly List<string> Whitelist = new List<string>();
        private static readonly List<string> Extensions = new List<string>();
        internal static readonly List<CefBrowser> Browsers = new List<CefBrowser>();
        internal static CefSettings Settings;
        internal static TaskThread UI;
        internal static TaskThread Renderer;
        internal static CefRenderProcessHandler RenderHandler;
        internal static int Posted;

        public static void Load()
        {
        }

        /// <summary>Always -1: this is the browser process.</summary>
        public static int ExecuteProcess(CefMainArgs args, CefApp application, IntPtr windowsSandboxInfo)
        {
            return -1;
        }

        /// <summary>Starts the UI and renderer threads (again after Shutdown) and calls the app's handlers.</summary>
        public static void Initialize(CefMainArgs args, CefSettings settings, CefApp application, IntPtr windowsSandboxInfo)
        {
            lock (Sync)
            {
                Settings = settings;
                if (UI == null)
                {
                    UI = new TaskThread("CEF UI", true);
                    Renderer = new TaskThread("CEF Renderer", false);
                }
            }
            RenderHandler = null;
            if (application == null)
                return;
            application.OnBeforeCommandLineProcessing("", new CefCommandLine());
            application.OnRegisterCustomSchemes(new CefSchemeRegistrar());
            var browserHandler = application.GetBrowserProcessHandler();
            var renderHandler = application.GetRenderProcessHandler();
            RenderHandler = renderHandler;
            if (browserHandler != null)
                UI.Post(browserHandler.OnContextInitialized);
            if (renderHandler != null)
            {
                Renderer.Post(() =>
                {
                    renderHandler.OnRenderThreadCreated(new CefListValue());
                    renderHandler.OnWebKitInitialized();
                });
            }
        }

        /// <summary>Forgets the browsers and registrations and ends the stand-in's threads.</summary>
        public static void Shutdown()
        {
            TaskThread ui, renderer;
            CefBrowser[] browsers;
            lock (Sync)
            {
                ui = UI;
                renderer = Renderer;
                UI = null;
                Renderer = null;
                Factories.Clear();
                Whitelist.Clear();
                Extensions.Clear();
                RenderHandler = null;
            }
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
            lock (Sync)
                Factories.Add(Tuple.Create(schemeName.ToLowerInvariant(), domainName ?? "", factory));
            return true;
        }

        internal static CefSchemeHandlerFactory FindFactory(string scheme, string host)
        {
            lock (Sync)
            {
                var found = Factories.FindLast(f => f.Item1 == scheme.ToLowerInvariant()
                    && (f.Item2.Length == 0 || string.Equals(f.Item2, host, StringComparison.OrdinalIgnoreCase)));
                return found == null ? null : found.Item3;
            }
        }

        public static bool AddCrossOriginWhitelistEntry(string sourceOrigin, string targetProtocol, string targetDomain, bool allowTargetSubdomains)
        {
            lock (Sync)
                Whitelist.Add(sourceOrigin + " " + targetProtocol + "://" + targetDomain);
            return true;
        }

        public static bool RegisterExtension(string extensionName, string javascriptCode, CefV8Handler handler)
        {
            lock (Sync)
                Extensions.Add(extensionName);
            return true;
        }

        public static bool CurrentlyOn(CefThreadId threadId)
        {
            var thread = ThreadOf(threadId);
            return thread != null && thread.IsCurrent;
        }

        public static bool PostTask(CefThreadId threadId, CefTask task)
        {
            var thread = ThreadOf(threadId);
            return thread != null && thread.Post(task.Execute);
        }

        private static TaskThread ThreadOf(CefThreadId threadId)
        {
            if (threadId == CefThreadId.UI)
                return UI;
            if (threadId == CefThreadId.Renderer)
                return Renderer;
            return null;
        }

        internal static void Report(Exception e)
        {
            Console.Error.WriteLine("CEF stand-in: a handler or task threw: " + e);
        }
    }

    /// <summary>
    /// A thread that runs what is posted to it in order. The UI one runs a Windows Forms message
    /// loop with no form and takes its work through a hidden control made on it.
    /// </summary>
    internal sealed class TaskThread
    {
        private readonly bool _ui;
        private readonly Thread _thread;
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly ManualResetEvent _exited = new ManualResetEvent(false);
        private Control _control;
        private volatile bool _stopped;

        public TaskThread(string name, bool ui)
        {
            _ui = ui;
            var ready = new ManualResetEvent(false);
            _thread = new Thread(() => Run(ready)) { Name = name, IsBackground = true };
            if (ui)
                _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            ready.WaitOne();
        }

        public bool IsCurrent
        {
            get { return Thread.CurrentThread == _thread; }
        }

        private void Run(ManualResetEvent ready)
        {
            if (_ui)
            {
                _control = new Control();
                _control.CreateControl();
                var handle = _control.Handle;
                ready.Set();
                Application.Run();
                _control.Dispose();
            }
            else
            {
                ready.Set();
                foreach (var action in _queue.GetConsumingEnumerable())
                    RunSafe(action);
            }
            _exited.Set();
        }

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

        /// <summary>Queues the action; false once the thread is stopped.</summary>
        public bool Post(Action action, bool counted = true)
        {
            if (_stopped)
                return false;
            if (counted)
                Interlocked.Increment(ref CefRuntime.Posted);
            try
            {
                if (_ui)
                    _control.BeginInvoke(new MethodInvoker(() => RunSafe(action)));
                else
                    _queue.Add(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>Runs the function on this thread (inline when already on it) and waits for its result.</summary>
        public T Call<T>(Func<T> func)
        {
            var result = default(T);
            if (IsCurrent)
            {
                RunSafe(() => result = func());
                return result;
            }
            using (var done = new ManualResetEvent(false))
            {
                if (!Post(() =>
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
                    return result;
                WaitHandle.WaitAny(new WaitHandle[] { done, _exited });
            }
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

        /// <summary>Waits, pumping the caller's messages, until all posted before now has run.</summary>
        public bool Flush(DateTime deadline)
        {
            if (IsCurrent)
                return true;
            var done = new ManualResetEvent(false);
            if (!Post(() => done.Set(), false))
                return true;
            return CefBrowser.Pump(() => done.WaitOne(0), deadline);
        }

        public void Stop()
        {
            _stopped = true;
            if (!_ui)
            {
                _queue.CompleteAdding();
                return;
            }
            try
            {
                _control.BeginInvoke(new MethodInvoker(Application.ExitThread));
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Join()
        {
            if (!IsCurrent)
                _thread.Join(2000);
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

        /// <summary>The runner of the UI or the renderer thread; null on any other thread.</summary>
        public static CefTaskRunner GetForCurrentThread()
        {
            var ui = CefRuntime.UI;
            if (ui != null && ui.IsCurrent)
                return new CefTaskRunner(ui);
            var renderer = CefRuntime.Renderer;
            if (renderer != null && renderer.IsCurrent)
                return new CefTaskRunner(renderer);
            return null;
        }

        public bool PostTask(CefTask task)
        {
            return _thread.Post(task.Execute);
        }
    }

    public abstract class CefApp
    {
        protected internal virtual void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
        }

        protected internal virtual void OnRegisterCustomSchemes(CefSchemeRegistrar registrar)
        {
        }

        protected internal virtual CefBrowserProcessHandler GetBrowserProcessHandler()
        {
            return null;
        }

        protected internal virtual CefRenderProcessHandler GetRenderProcessHandler()
        {
            return null;
        }
    }

    public sealed class CefCommandLine
    {
        private readonly List<string> _switches = new List<string>();

        internal CefCommandLine()
        {
        }

        public void AppendSwitch(string name)
        {
            _switches.Add(name);
        }
    }

    public sealed class CefSchemeRegistrar
    {
        private readonly List<string> _schemes = new List<string>();

        internal CefSchemeRegistrar()
        {
        }

        public bool AddCustomScheme(string schemeName, bool isStandard, bool isLocal, bool isDisplayIsolated)
        {
            _schemes.Add(schemeName);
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
        private static readonly CefCookieManager GlobalManager = new CefCookieManager();
        internal string[] SupportedSchemes;

        private CefCookieManager()
        {
        }

        public static CefCookieManager Global
        {
            get { return GlobalManager; }
        }

        public void SetSupportedSchemes(params string[] schemes)
        {
            SupportedSchemes = schemes;
        }
    }
}
