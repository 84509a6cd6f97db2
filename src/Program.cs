/*
 * Starts the desktop browser shell built on CEF. Main first lets CEF handle the call as a
 * subprocess when the arguments ask for that. It then uses a named mutex to tell a first instance
 * from a later one. A first instance loads and initializes CEF, registers custom schemes, shows a
 * splash form until the main form reports Ready, and listens for WM_COPYDATA messages carrying
 * links. A later instance sends its -fromlink argument to that message window and brings the other
 * process's window to the front.
 */
using GaldaVex.Browser.Remote;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xilium.CefGlue;

namespace GaldaVex
{
    internal static class Program
    {
        /// <summary>
        /// Inserted into the user agent string set below.
        /// </summary>
        public static string Version = "MMX " + "20150604";
        [DllImport("User32.dll")]
        static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
        [DllImport("User32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("User32.dll")]
        static extern bool IsIconic(IntPtr hWnd);
        /// <summary>
        /// ShowWindow code that restores a minimized window.
        /// </summary>
        const int SW_RESTORE = 9;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// Held in a static field so the named mutex handle stays open for the life of the first
        /// process, which is what lets later launches see the mutex as already created.
        /// </summary>
        public static Mutex RunOnce;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();

            var app = new Browser.Remote.App();
            var mainArgs = new CefMainArgs(args);

            string weblink = null;
            // Exactly two arguments starting with -fromlink carry a link for the app. Any other
            // argument list goes to CEF, which returns -1 for the browser process and a subprocess
            // exit code otherwise.
            if (args.Length > 0)
            {
                if (args.Length == 2 && args[0] == "-fromlink")
                {
                    weblink = args[1];
                }
                else
                {
                    // not main process
                    int exitCode = CefRuntime.ExecuteProcess(mainArgs, app, IntPtr.Zero);
                    if (exitCode != -1)
                        return exitCode;
                }
            }

            bool bOk;
            // bOk is true only when this call created the mutex. Ownership is released at once
            // because only the mutex's existence is used.
            RunOnce = new System.Threading.Mutex(true, "GaldaVex", out bOk);
            if (bOk)
            {
                RunOnce.ReleaseMutex();
                // Each load failure gets its own exit code: 1 for a missing native library, 2 for
                // a CEF runtime error, 3 for anything else.
                try
                {
                    CefRuntime.Load();
                }
                catch (DllNotFoundException ex)
                {
                    MessageBox.Show(ex.Message, "Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                catch (CefRuntimeException ex)
                {
                    MessageBox.Show(ex.Message, "Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 2;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString(), "Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 3;
                }

                // Raises the per-host limit on HTTP connections so many downloads can run at once.
                System.Net.ServicePointManager.DefaultConnectionLimit = 500;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                var splash = new SplashForm();
                splash.Show();

                // The chkver file's write time records the last daily check. With no file the
                // start value is MinValue, so the check runs. Rewriting the file moves its write
                // time to now, so a second start on the same UTC day skips autoupdate.exe.
                DateTime lastdailytick = DateTime.MinValue.ToUniversalTime();
                string lastdailyfile = Lib.FileSystem.CombineDataPath("chkver");
                if (System.IO.File.Exists(lastdailyfile))
                {
                    lastdailytick = System.IO.File.GetLastWriteTimeUtc(lastdailyfile);
                }
                if (lastdailytick.Date < DateTime.UtcNow.Date)
                {
                    System.IO.File.WriteAllText(lastdailyfile, DateTime.UtcNow.Ticks.ToString());
                    if (System.IO.File.Exists(@"autoupdate.exe"))
                    {
                        System.Diagnostics.Process.Start(@"autoupdate.exe", @"-checkquiet");
                    }
                }
                var Settings = new CefSettings()
                {
                    UserAgent = string.Format("Mozilla/5.0 (Windows NT 6.1;{0}) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/33.0.1750.170 Safari/537.36", Version),
                    SingleProcess = false,
                    MultiThreadedMessageLoop = true,
                    LogSeverity = CefLogSeverity.Disable,
                    LogFile = @"log.txt",
                    Locale = "zh-CN",

                    ResourcesDirPath = Lib.FileSystem.AppPath,
                    CachePath = Lib.FileSystem.CachePath,
                    ReleaseDCheckEnabled = true,
                    NoSandbox = true
                };

                CefRuntime.Initialize(mainArgs, Settings, app, IntPtr.Zero);
                CefRuntime.RegisterSchemeHandlerFactory("xxt", "", new SchemeHandlerFactory());
                CefRuntime.AddCrossOriginWhitelistEntry("xxt://www", "http", "", true);

                CefRuntime.RegisterSchemeHandlerFactory("mmx", "", new SchemeHandlerFactory());
                CefRuntime.AddCrossOriginWhitelistEntry("mmx://book", "http", "", true);

                CefRuntime.AddCrossOriginWhitelistEntry("http://www.quatarex.com", "mmx", "", true);

                // make sure event loop is only on app event loop
                if (!Settings.MultiThreadedMessageLoop)
                    Application.Idle += (sender, e) => CefRuntime.DoMessageLoopWork();

                // An optional promoter.dat adds query parameters to the start address. These are
                // its text without line breaks, escaped, plus a client id built from the MAC
                // address without separators. A read error leaves it empty.
                string promoter = "";
                if (System.IO.File.Exists(@"promoter.dat"))
                {
                    try
                    {
                        promoter = System.IO.File.ReadAllText(@"promoter.dat");
                        promoter = promoter.Replace("\r", "").Replace("\n", "").Trim();
                    }
                    catch { }
                    if (!string.IsNullOrWhiteSpace(promoter))
                    {
                        promoter = "?extendSourceId=" + Uri.EscapeDataString(promoter) + "&clientId=" + Lib.MachineCode.GetMacAddress().Replace("-", "").Replace(":", "");
                    }
                }
                var context = new ApplicationContext();
                var main = new MainForm("http://www.quatarex.com/" + promoter);
                EventHandler eh = null;
                // One-shot handler: it unsubscribes itself, and the MainForm null check keeps a
                // repeated Ready from running the swap twice.
                eh = new EventHandler((sender, e) =>
                    {
                        if (context.MainForm == null)
                        {
                            main.Ready -= eh;

                            context.MainForm = main;
                            splash.HideLoading();
                            // SpinUntil with a predicate that never succeeds runs the full 500 ms,
                            // calling DoEvents on each check so the splash keeps repainting.
                            SpinWait.SpinUntil(() => { Application.DoEvents(); return false; }, 500);
                            splash.Close();
                            splash.Dispose();
                            main.Show();
                            if (!string.IsNullOrWhiteSpace(weblink))
                            {
                                main.ProcessWeblink(weblink);
                            }
                            // Downloads start only after the main form is shown and owns the
                            // downloads window.
                            DownloadsForm.Instance.Owner = main;
                            Lib.Downloads.autostart();
                            MaterialDownloadItem.MaterialDownloads.autostart();
                        }
                    });
                main.Ready += eh;

                // Created with the same name a later instance passes to FindWindow, so links sent
                // with WM_COPYDATA arrive here and open in the main form.
                var receiver = new Lib.MessageReceiver("GaldaVex_main", null);
                receiver.WndProc += (sender, e) =>
                {
                    var m = new Message { Msg = (int)e.Message, LParam = e.lParam, WParam = e.wParam };
                    switch (m.Msg)
                    {
                        case Lib.CrossProcess.WM_COPYDATA:
                            string str = Lib.CrossProcess.GetString(m);
                            main.ProcessWeblink(str);
                            break;

                        default:
                            break;
                    }
                };

                // Run returns once the main form set in the Ready handler closes; the receiver is
                // disposed before CEF shuts down.
                Application.Run(context);
                receiver.Dispose();
                CefRuntime.Shutdown();
            }
            else
            {
                // A later instance hands over its link, if any, and exits with 0 without starting
                // CEF.
                if (!string.IsNullOrWhiteSpace(weblink))
                {
                    var hwnd = FindWindow("GaldaVex_main", null);
                    if (hwnd != IntPtr.Zero)
                    {
                        Lib.CrossProcess.SendData(hwnd, weblink);
                    }
                }

                System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess();

                System.Diagnostics.Process[] processes =
                    System.Diagnostics.Process.GetProcessesByName(current.ProcessName);

                // CEF subprocesses run the same executable but have no main window, so the handle
                // check skips them. Each other process with a window is restored if minimized and
                // brought to the front, and every Process object is released.
                foreach (System.Diagnostics.Process process in processes)
                {
                    if (process.Id != current.Id)
                    {

                        if (process.MainWindowHandle != IntPtr.Zero)
                        {

                            if (IsIconic(process.MainWindowHandle))
                            {
                                ShowWindowAsync(process.MainWindowHandle, SW_RESTORE);
                            }
                            SetForegroundWindow(process.MainWindowHandle);
                        }
                        process.Close();
                        process.Dispose();

                    }
                }
                current.Close();
                current.Dispose();
            }
            return 0;
        }


    }
}
