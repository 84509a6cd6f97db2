/*
 * Starts the program on its own STA thread as a shared xUnit collection fixture, with a private
 * config folder and a default proxy that sends its HTTP traffic to an in-process LocalServer, then
 * waits for a visible main window and a non-empty title. Tests load pages with Open and run page
 * script with Call, while Wait polls and pumps messages in between. LocalServer records every
 * request and serves the byte arrays it was given, with optional byte ranges and a tail it can
 * hold back until Release. Test parallelization is off, so tests in the collection take turns with
 * one running program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xilium.CefGlue;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldaVex.Tests
{
    /// <summary>
    /// The program started as its users start it (Program.Main with -fromlink), its fixed hosts
    /// pointed at a local server through the proxy setting (but hosts under .invalid, which fail)
    /// and its data in a folder of its own.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Url is ready when the proxy is
        /// set.
        /// </summary>
        public readonly LocalServer Server = new LocalServer();
        /// <summary>
        /// A GUID makes the folder unique, so separate runs never share stored data.
        /// </summary>
        public readonly string DataPath = Path.Combine(Path.GetTempPath(), "galdavex-" + Guid.NewGuid().ToString("N"));
        public readonly MainForm Main;
        /// <summary>
        /// Stays -1 until Program.Main returns on the program thread.
        /// </summary>
        public int ExitCode = -1;
        private readonly Thread thread;

        public ProgramFixture()
        {
            // Set before the program thread starts, so the program sees it from its first read.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataPath);
            // Requests through the default proxy go to the local server, except hosts matching the
            // bypass regex \.invalid, which are tried directly and fail.
            WebRequest.DefaultWebProxy = new WebProxy(Server.Url, false, new[] { @"\.invalid" });
            // The absolute URL is the key that proxied requests are matched against.
            Server.Add("http://www.quatarex.com/", "<html><head><title>秒秒学商城</title></head><body>store</body></html>");
            var entry = typeof(MainForm).Assembly.GetType("GaldaVex.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // The cast assumes Main returns int.
            thread = new Thread(() => ExitCode = (int)entry.Invoke(null, new object[] { new[] { "-fromlink", "7|p" } }));
            // WinForms needs an STA thread for its UI.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Main is null if no visible MainForm appears within 30 s, and the next line then
            // throws.
            Main = Wait(() => Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.Visible), 30000);
            Browser.WaitForLoad(10000);
            // An empty title maps to null, so Wait keeps polling until a title appears, or returns
            // null after 15 s.
            StartTitle = Wait(() => Main.Text == "" ? null : Main.Text);
        }

        public readonly string StartTitle;

        public CefBrowser Browser
        {
            // The cast throws if the control named webBrowser1 is of another type.
            get { return ((GaldaVex.Browser.WebBrowserBase)Main.Controls["webBrowser1"]).Browser; }
        }

        /// <summary>
        /// Loads a page into the main window and gives its frame's V8 context.
        /// </summary>
        public CefV8Context Open(string url)
        {
            Browser.GetMainFrame().LoadUrl(url);
            // Fails the test unless the wait reports success within 10 s.
            Assert.True(Browser.WaitForLoad(10000));
            return Browser.GetMainFrame().GetV8Context();
        }

        /// <summary>
        /// Calls a function of the page's global object (dotted names reach into objects), as
        /// page script would.
        /// </summary>
        public static CefV8Value Call(CefV8Context context, string name, params object[] args)
        {
            // obj trails value by one step, so "a.b.f" walks global, a, b, f and calls f with b as
            // this; for a plain name, this is the global object.
            CefV8Value obj = null, value = context.GetGlobal();
            foreach (var part in name.Split('.'))
            {
                obj = value;
                value = value.GetValue(part);
            }
            // Only CefV8Value, int and string arguments work, and any other type fails on the
            // string cast.
            var values = args.Select(a => a is CefV8Value ? (CefV8Value)a : a is int ? CefV8Value.CreateInt((int)a) : CefV8Value.CreateString((string)a)).ToArray();
            return value.ExecuteFunctionWithContext(context, obj, values);
        }

        /// <summary>
        /// Polls every 50 ms until found returns a non-default value or time runs out, then returns
        /// the last result, which may be default (null, 0, false).
        /// </summary>
        public static T Wait<T>(Func<T> found, int milliseconds = 15000)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (true)
            {
                var value = found();
                if (!EqualityComparer<T>.Default.Equals(value, default(T)) || DateTime.Now > until)
                {
                    return value;
                }
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Close must run on the form's own UI thread, so it is posted there.
            Main.BeginInvoke(new Action(Main.Close));
            // Waits at most 15 s, then stops the server either way.
            thread.Join(15000);
            Server.Dispose();
        }
    }

    /// <summary>
    /// Tests marked [Collection("program")] share one ProgramFixture.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    /// <summary>
    /// A local HTTP server that answers the absolute URLs it has been given, asked as a proxy or
    /// directly; "Range: bytes=N-" gets the rest from N, and a file added with a hold sends that
    /// many bytes first and the rest once released.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Removed on the first request for its URL, so only the first fetch of a held file pauses.
        /// </summary>
        private readonly Dictionary<string, int> holds = new Dictionary<string, int>();
        /// <summary>
        /// Starts set, so nothing blocks until a hold is added; one event serves all holds, so
        /// Release frees them together.
        /// </summary>
        private readonly ManualResetEvent released = new ManualResetEvent(true);
        public readonly List<HttpListenerRequest> Requests = new List<HttpListenerRequest>();
        public readonly string Url;

        public LocalServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // The "+" wildcard accepts any Host on this port, so proxied requests for other hosts
            // still reach the listener.
            listener.Prefixes.Add(Url.Replace("127.0.0.1", "+"));
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Add(string url, string text)
        {
            return Add(url, Encoding.UTF8.GetBytes(text));
        }

        public string Add(string url, byte[] data, int hold = 0)
        {
            lock (files)
            {
                files[url] = data;
                holds[url] = hold;
                if (hold > 0)
                {
                    released.Reset();
                }
            }
            return url;
        }

        public void Release()
        {
            released.Set();
        }

        /// <summary>
        /// With no range, any request for the URL counts; otherwise the Range header must match
        /// exactly.
        /// </summary>
        public bool Asked(string url, string range = null)
        {
            lock (Requests)
            {
                return Requests.Any(r => UrlOf(r) == url && (range == null || r.Headers["Range"] == range));
            }
        }

        private string UrlOf(HttpListenerRequest request)
        {
            // A direct request has a path such as "/a.bin", rebuilt as Url + "a.bin"; a proxied
            // request carries the absolute URL and is used as is.
            return request.RawUrl.StartsWith("/") ? Url + request.RawUrl.Substring(1) : request.RawUrl;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch
                {
                    // GetContext throws once the listener is closed, which ends this thread.
                    return;
                }
                // Each request runs on a pool thread, so a held response does not block the
                // others.
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var url = UrlOf(request);
            lock (Requests)
            {
                Requests.Add(request);
            }
            byte[] data;
            int hold;
            lock (files)
            {
                files.TryGetValue(url, out data);
                holds.TryGetValue(url, out hold);
                holds.Remove(url);
            }
            var response = context.Response;
            try
            {
                if (data == null)
                {
                    response.StatusCode = 404;
                }
                else
                {
                    int from = 0;
                    var range = request.Headers["Range"];
                    if (range != null && range.StartsWith("bytes="))
                    {
                        // Takes the number before the first dash: "bytes=100-" and "bytes=100-199"
                        // both give 100, and the rest from byte 100 is sent.
                        from = int.Parse(range.Substring(6).TrimEnd('-').Split('-')[0]);
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, data.Length - 1, data.Length));
                    }
                    // Holds apply only to requests without a range: with hold 4 on 10 bytes, bytes
                    // 0 to 3 go out now and 4 to 9 after Release.
                    var split = range == null && hold > 0 ? hold : data.Length;
                    response.ContentType = url.EndsWith("/") || url.Contains(".htm") ? "text/html; charset=utf-8" : "application/octet-stream";
                    // The full remaining length is announced even when part of it is held back.
                    response.ContentLength64 = data.Length - from;
                    response.OutputStream.Write(data, from, split - from);
                    response.OutputStream.Flush();
                    if (split < data.Length)
                    {
                        // After 20 s the rest is sent even without Release.
                        released.WaitOne(20000);
                        response.OutputStream.Write(data, split, data.Length - split);
                    }
                }
                response.Close();
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Frees any response still waiting on a hold before closing the listener, which ends
            // Serve.
            released.Set();
            listener.Close();
        }
    }
}
