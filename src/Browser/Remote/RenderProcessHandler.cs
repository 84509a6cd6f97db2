using GaldaVex.Browser.Remote;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xilium.CefGlue;
using GaldaVex.Lib;
using GaldaVex.Plugin;
using System.Globalization;
using LitJson;

namespace GaldaVex.Browser.Remote
{
    internal sealed class RenderProcessHandler : CefRenderProcessHandler
    {
        private CefBrowser _browser;
        /// <summary>
        /// Pending getLocalApp callbacks keyed by the serial sent with each request; each entry
        /// holds the book id, the JavaScript callback and the context it must run in, and is
        /// removed when its reply arrives.
        /// </summary>
        static Dictionary<string, Tuple<string, CefV8Value, CefV8Context>> checkLocalAppTasks = new Dictionary<string, Tuple<string, CefV8Value, CefV8Context>>();
        /// <summary>
        /// The most recently registered getLocalApp request, used for a reply whose serial is not
        /// in the dictionary.
        /// </summary>
        static Tuple<string, CefV8Value, CefV8Context> checkLocalAppTask = null;
        /// <summary>
        /// Last window mode the page asked for through fullscreen whose message was sent; starts at
        /// 1 and is what GaldaVex.window_mode reads.
        /// </summary>
        static int windowMode = 1;

        /// <summary>
        /// Backs the window_mode property installed in OnContextCreated: a read of that name
        /// returns the current static windowMode, any other name is reported as not handled, and
        /// every write is rejected by returning false.
        /// </summary>
        private class LorlaLixV8Accessor : CefV8Accessor
        {
            protected override bool Get(string name, CefV8Value obj, out CefV8Value returnValue, out string exception)
            {
                returnValue = CefV8Value.CreateUndefined();
                exception = null;
                if(name== "window_mode")
                {
                    returnValue = CefV8Value.CreateInt(RenderProcessHandler.windowMode);
                    return true;
                }
                return false;
            }

            protected override bool Set(string name, CefV8Value obj, CefV8Value value, out string exception)
            {
                exception = null;
                return false;
            }
        }

        /// <summary>
        /// Implements every function on the GaldaVex object, dispatching on the function name; it
        /// returns true in every case, so results go back through returnValue and failures through
        /// the exception text, which CEF raises in the page as a JavaScript exception.
        /// </summary>
        private class LorlaLixV8Handler : CefV8Handler
        {
            private CefV8Context _context;

            public LorlaLixV8Handler(CefV8Context context)
            {
                _context = context;
            }

            protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
            {
                returnValue = CefV8Value.CreateUndefined();
                exception = null;

                try
                {
                    // Taken from the context the handler was created for, not the calling one; a
                    // null browser makes the message-sending functions return false.
                    var browser = _context.GetBrowser();
                    var url = "";

                    switch (name)
                    {
                        case "download":
                            url = "";
                            // The first argument must be a non-blank string; true only means the
                            // request was handed to the browser process, not that a download
                            // happened.
                            if (arguments.Length > 0 && arguments[0].IsString)
                            {
                                url = arguments[0].GetStringValue();
                            }
                            if (string.IsNullOrWhiteSpace(url) || browser == null)
                            {
                                returnValue = CefV8Value.CreateBool(false);
                            }
                            else
                            {
                                var msg = CefProcessMessage.Create("lorlalix_download");
                                msg.Arguments.SetString(0, url);
                                browser.SendProcessMessage(CefProcessId.Browser, msg);

                                returnValue = CefV8Value.CreateBool(true);
                            }
                            break;
                        // Same checks and result as download, sent under a different message name.
                        case "material_download":
                            url = "";
                            if (arguments.Length > 0 && arguments[0].IsString)
                            {
                                url = arguments[0].GetStringValue();
                            }
                            if (string.IsNullOrWhiteSpace(url) || browser == null)
                            {
                                returnValue = CefV8Value.CreateBool(false);
                            }
                            else
                            {
                                var msg = CefProcessMessage.Create("lorlalix_material_download");
                                msg.Arguments.SetString(0, url);
                                browser.SendProcessMessage(CefProcessId.Browser, msg);

                                returnValue = CefV8Value.CreateBool(true);
                            }
                            break;
                        case "getLocalApp":
                            if (browser != null && arguments.Length > 1 && arguments[0].IsString && arguments[1].IsFunction)
                            {
                                var bookid = arguments[0].GetStringValue();
                                var cbfunc = arguments[1];
                                // Serials come from a shared counter incremented atomically, so
                                // the first request gets "1" and each later one a new value; the
                                // reply carries the serial back so the matching callback is found.
                                var serial = System.Threading.Interlocked.Increment(ref serialNo).ToString();
                                // Stored both as the latest request and in the dictionary; the
                                // stored context lets the callback run later, from
                                // OnProcessMessageReceived, in the page that asked.
                                checkLocalAppTask = new Tuple<string, CefV8Value, CefV8Context>(bookid, cbfunc, _context);
                                checkLocalAppTasks[serial] = checkLocalAppTask;
                                var msg = CefProcessMessage.Create("lorlalix_getlocalapp");
                                msg.Arguments.SetString(0, serial);
                                msg.Arguments.SetString(1, bookid);
                                browser.SendProcessMessage(CefProcessId.Browser, msg);

                                // True means the request was sent; the page learns the result only
                                // when its callback is called with the parsed reply.
                                returnValue = CefV8Value.CreateBool(true);
                            }
                            else
                            {
                                returnValue = CefV8Value.CreateBool(false);
                            }
                            break;
                        case "minimize":
                            if (browser != null)
                            {
                                var msg = CefProcessMessage.Create("lorlalix_minimize");
                                browser.SendProcessMessage(CefProcessId.Browser, msg);

                                returnValue = CefV8Value.CreateBool(true);
                            }
                            else
                            {
                                returnValue = CefV8Value.CreateBool(false);
                            }
                            break;
                        case "sys_openurl":
                            try
                            {
                                var ret = CefV8Value.CreateBool(false);
                                if (arguments.Length > 0 && arguments[0].IsString)
                                {
                                    url = arguments[0].GetStringValue();
                                    if (!string.IsNullOrWhiteSpace(url))
                                    {
                                        if(!url.StartsWith("http",true,CultureInfo.CurrentCulture) &&  CefV8Context.InContext)
                                        {
                                            var context = CefV8Context.GetCurrentContext();
                                            url = (new Uri(new Uri(context.GetFrame().Url), url)).ToString();
                                        }
                                        Uri target;
                                        // Only absolute http and https URLs are handed to the
                                        // system shell to open; anything else returns false, as
                                        // does any exception while resolving or starting it.
                                        if (Uri.TryCreate(url, UriKind.Absolute, out target)
                                            && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                                        {
                                            Process.Start(target.AbsoluteUri);
                                            ret = CefV8Value.CreateBool(true);
                                        }
                                    }
                                }
                                returnValue = ret;
                            }catch
                            {
                                returnValue = CefV8Value.CreateBool(false);
                            }
                            break;
                        case "fullscreen":
                            // mode stays null unless the first argument is a JavaScript integer,
                            // and then nothing is sent.
                            int? mode = null;
                            if (arguments.Length > 0 && arguments[0].IsInt)
                            {
                                mode = arguments[0].GetIntValue();
                            }
                            if (browser != null && mode != null)
                            {
                                var msg = CefProcessMessage.Create("lorlalix_fullscreen");
                                msg.Arguments.SetInt(0,mode.Value );
                                // windowMode is updated only when the message was sent, yet the
                                // function returns true even when sending fails.
                                if(browser.SendProcessMessage(CefProcessId.Browser, msg))
                                {
                                    RenderProcessHandler.windowMode = mode.Value;
                                }

                                returnValue = CefV8Value.CreateBool(true);
                            }
                            else
                            {
                                returnValue = CefV8Value.CreateBool(false);
                            }
                            break;
                        case "release_memory":
                            try
                            {
                                var proc = Process.GetCurrentProcess();
                                // The working set is trimmed only above 500,000,000 bytes; below
                                // that nothing is trimmed and the call still returns true.
                                if (proc.WorkingSet64 > 500000000)
                                {
                                    NativeMethods.EmptyWorkingSet(proc.Handle);
                                }
                                proc.Close();
                                proc.Dispose();
                                returnValue = CefV8Value.CreateBool(true);
                            }
                            catch
                            {
                                returnValue = CefV8Value.CreateBool(false);
                            }
                            break;
                        default:
                            // Unknown function names are logged to _bbb.txt and raised in the page
                            // as an exception.
                            exception = "not defined:" + name;
                            Log.log(exception + "\r\n\r\n", "_bbb.txt");
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any exception while handling a function becomes the JavaScript exception
                    // message instead of escaping into CEF.
                    exception = e.Message;
                }

                return true;
            }
        }

        /// <summary>
        /// Implements the page's global prompt for one book: it decodes a plugin call from an
        /// exec-style or prompt-style invocation, rewrites Storage database calls so they carry
        /// this book's id, and hands the call to the plugin PluginFactory creates for the service
        /// name.
        /// </summary>
        private class BookV8Handler : CefV8Handler
        {
            private CefV8Context _context;
            private string _bookid;

            public BookV8Handler(CefV8Context context, string bookid)
            {
                _context = context;
                _bookid = bookid;
            }

            protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
            {
                returnValue = CefV8Value.CreateUndefined();
                exception = null;

                var execinfo = false;
                var service = "";
                var callbackId = "";
                var args = "";
                var action = "";

                try
                {
                    switch (name)
                    {
                        case "exec":
                            // exec takes exactly four arguments: service, action, callback id and
                            // the JSON argument text; any other count does nothing and returns
                            // undefined.
                            if (arguments.Length != 4)
                            {
                                break;
                            }

                            service = arguments[0].GetStringValue();
                            action = arguments[1].GetStringValue();
                            callbackId = arguments[2].GetStringValue();
                            args = arguments[3].GetStringValue();
                            execinfo = true;
                            break;
                        case "prompt":
                            var p = arguments[1].GetStringValue();
                            // Only texts starting with gap: but not gap_poll: are calls; e.g.
                            // prompt('["db"]', 'gap:["Storage","openDatabase","cb1"]') yields
                            // service Storage, action openDatabase, callback cb1 and args ["db"].
                            if (p.StartsWith("gap_poll:") || !p.StartsWith("gap:"))
                                break;

                            JsonData json = null;

                            try
                            {
                                // Substring(4) drops the gap: prefix; text that does not parse is
                                // appended to _plugin.txt and the call is dropped.
                                json = LitJson.JsonMapper.ToObject(p.Substring(4));
                            }
                            catch (Exception e)
                            {
                                System.IO.File.AppendAllText("_plugin.txt", e.Message + "\r\n" + arguments[1].GetStringValue() + "\r\n" + e.StackTrace + "\r\n");
                                break;
                            }

                            // The decoded array must have exactly three items: service, action and
                            // callback id.
                            if (json.Count != 3)
                                break;

                            service = json[0].ToString();
                            action = json[1].ToString();
                            callbackId = json[2].ToString();
                            args = arguments[0].GetStringValue();
                            execinfo = true;
                            break;
                        default:
                            exception = "not defined:" + name;
                            Log.log(exception + "\r\n\r\n", "_bbb.txt");
                            break;
                    }

                    if (execinfo)
                    {
                        // Storage openDatabase becomes openBookDatabase with the book id appended
                        // as a last array item, e.g. ["db"] with book 42 becomes ["db","42"].
                        if (action == "openDatabase" && service == "Storage")
                        {
                            action = "openBookDatabase";
                            if (args.Length > 1)
                            {
                                args = args.Substring(0, args.Length - 1) + ",\"" + _bookid + "\"]";
                            }
                        }
                        else if(action =="executeSql" || action=="executeSqlExt")
                        {
                            // For Storage executeSql and executeSqlExt the book id is put first,
                            // e.g. ["select 1"] becomes ["42","select 1"]; other services keep
                            // their arguments.
                            if (service == "Storage"  && args.Length > 1)
                            {
                                args =  "[\""+_bookid+"\"," + args.Substring(1);
                            }
                        }
                        // Every decoded call is logged to _plugin.txt with its rewritten
                        // arguments.
                        Log.log(service + "::" + action + "|" + callbackId + "|" + args + "\r\n\r\n", "_plugin.txt");

                        bool async = false;
                        var plugin = PluginFactory.Create(service);
                        if (plugin != null)
                        {
                            // Init receives the callback id, action, this context and the argument
                            // text; false means the plugin does not support the action.
                            if (plugin.Init(callbackId, action, _context, args))
                            {
                                async = plugin.Async(action);

                                // Asynchronous actions are posted as a task to the current
                                // thread's runner and the prompt returns undefined for them;
                                // synchronous ones return Exec's value directly, and an Exec
                                // exception is logged, leaving undefined.
                                if (async)
                                {
                                    CefTaskRunner.GetForCurrentThread().PostTask(plugin);
                                }
                                else
                                {
                                    try
                                    {
                                        returnValue = plugin.Exec();
                                    }
                                    catch (Exception e)
                                    {
                                        Log.log(string.Format("*-*Execute Action Error:{0}:{1},{2}\r\nerror:{3}\r\n\r\n", service, action, callbackId, e.Message), "_plugin.txt");
                                    }
                                }
                            }
                            else
                            {
                                Log.log(string.Format("*-*Unsupport Action:{0}:{1},{2}\r\n\r\n", service, action, callbackId), "_plugin.txt");
                            }
                        }
                        else
                        {
                            Log.log(string.Format("*-*Unsupport Service:{0}:{1},{2}\r\n\r\n", service, action, callbackId), "_plugin.txt");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions anywhere above are logged rather than raised in the page, and the
                    // function returns true regardless.
                    Log.log(string.Format("*-*Uncatch Exception:{0}:{1},{2}\r\n###$|{3}\r\n###$|StackTrace:\r\n{4}\r\n\r\n", service, action, callbackId, e.Message, e.StackTrace), "_plugin.txt");
                }

                return true;
            }
        }

        protected override bool OnBeforeNavigation(CefBrowser browser, CefFrame frame, CefRequest request, CefNavigationType navigationType, bool isRedirect)
        {
            // Both paths return false, so no navigation is cancelled here.
            if (navigationType != CefNavigationType.LinkClicked)
                return false;

            return false;
        }

        protected override void OnUncaughtException(CefBrowser browser, CefFrame frame, CefV8Context context, CefV8Exception exception, CefV8StackTrace stackTrace)
        {
            // Uncaught page script errors are only logged to _err.txt.
            Lib.Log.log("OnUncaughtException:" + (exception == null ? "no error message" : exception.Message) + "\r\n\r\n", "_err.txt");
        }

        protected override void OnWebKitInitialized()
        {
        }

        protected override void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
            // Contexts without a document, or with an invalid frame or context, get no bindings at
            // all.
            if (!(browser.HasDocument && frame.IsValid && context.IsValid))
                return;

            var global = context.GetGlobal();
            // The GaldaVex object is created with LorlaLixV8Accessor so its accessor-backed
            // property reads go there; one handler instance serves all its functions for this
            // context.
            global.SetValue("GaldaVex", CefV8Value.CreateObject(new LorlaLixV8Accessor()), CefV8PropertyAttribute.ReadOnly);
            var handler = new LorlaLixV8Handler(context);

            var appObj = global.GetValue("GaldaVex");
            appObj.SetValue("download", CefV8Value.CreateFunction("download", handler), CefV8PropertyAttribute.ReadOnly);
            appObj.SetValue("material_download", CefV8Value.CreateFunction("material_download", handler), CefV8PropertyAttribute.ReadOnly);
            appObj.SetValue("getLocalApp", CefV8Value.CreateFunction("getLocalApp", handler), CefV8PropertyAttribute.ReadOnly);
            appObj.SetValue("minimize", CefV8Value.CreateFunction("minimize", handler), CefV8PropertyAttribute.ReadOnly);
            appObj.SetValue("sys_openurl", CefV8Value.CreateFunction("sys_openurl", handler), CefV8PropertyAttribute.ReadOnly);
            appObj.SetValue("fullscreen", CefV8Value.CreateFunction("fullscreen", handler), CefV8PropertyAttribute.ReadOnly);
            // Registers window_mode as an accessor-backed property rather than a stored value, so
            // each read returns the current windowMode.
            appObj.SetValue("window_mode", CefV8AccessControl.AllCanRead, CefV8PropertyAttribute.ReadOnly);
            appObj.SetValue("release_memory", CefV8Value.CreateFunction("release_memory", handler), CefV8PropertyAttribute.ReadOnly);

            // Only the program's own pages (the web version and books) get the plugin bridge.
            if (!frame.Url.StartsWith("xxt://") && !frame.Url.StartsWith("mmx://"))
            {
                return;
            }

            // "0" is the id used for pages that are not a book page.
            var bookid = "0";
            if (frame.Url.StartsWith("xxt://book/") || frame.Url.StartsWith("xxt://www/android_asset/book/"))
            {
                var uri = new Uri(frame.Url);
                bookid = uri.Segments[uri.Host == "book" ? 1 : 3].TrimEnd('/');
            }
            global.SetValue("prompt", CefV8Value.CreateFunction("prompt", new BookV8Handler(context, bookid)), CefV8PropertyAttribute.ReadOnly);
            // An existing external object is kept and only gains CordovaExec.
            if (!global.HasValue("external"))
            {
                global.SetValue("external", CefV8Value.CreateObject(null), CefV8PropertyAttribute.ReadOnly);
            }
            global.GetValue("external").SetValue("CordovaExec", CefV8Value.CreateFunction("CordovaExec", new V8Handler(context)), CefV8PropertyAttribute.ReadOnly);
            // Set last and left writable, after every binding above is in place.
            global.SetValue("_nativeReady", CefV8Value.CreateBool(true), CefV8PropertyAttribute.None);
        }

        /// <summary>
        /// Turns JSON text into a V8 value by evaluating it as the body of a return inside a new
        /// Function, the text being passed as an escaped string literal; the script's try/catch
        /// makes bad text yield undefined instead of throwing, and any evaluation exception object
        /// is disposed.
        /// </summary>
        private static CefV8Value JSON2CefV8Value(CefV8Context context, string json)
        {
            CefV8Value ret;
            CefV8Exception exception;
            context.TryEval("try{(new Function(" + PluginBase.JSString("return " + json, "\"") + "))()}catch(e){}", out ret, out exception);
            if (exception != null)
                exception.Dispose();
            return ret;
        }

        protected override void OnContextReleased(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
        }

        /// <summary>
        /// Keeps the first browser created in this process; OnBrowserDestroyed clears it only for
        /// that same browser.
        /// </summary>
        protected override void OnBrowserCreated(CefBrowser browser)
        {
            if (_browser == null)
            {
                _browser = browser;
            }
        }

        protected override void OnRenderThreadCreated(CefListValue extraInfo)
        {
        }

        protected override void OnBrowserDestroyed(CefBrowser browser)
        {
            if (_browser != null && _browser.IsSame(browser))
            {
                _browser = null;
            }
        }

        /// <summary>
        /// Shared counter that numbers getLocalApp requests.
        /// </summary>
        static int serialNo = 0;
        /// <summary>
        /// Returns false for every message, including those it acts on.
        /// </summary>
        protected override bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message)
        {
            if (!message.IsValid)
                return false;
            switch (message.Name)
            {
                // The argument is target|param: 'abc|x=1' calls XXT_openFromExternal('abc','x=1')
                // in the main frame, no | gives an empty param, and text after a second | is
                // dropped.
                case "weblink":
                    var link = message.Arguments.GetString(0);
                    var parts = link.Split('|');
                    var param = "";
                    if (parts.Length > 1)
                    {
                        param = parts[1];
                    }
                    browser.GetMainFrame().ExecuteJavaScript("XXT_openFromExternal(" + PluginBase.JSString(parts[0], "'") + "," + PluginBase.JSString(param, "'") + ")",null,0);
                    break;
                case "check_web_version":
                    // Book database "0" holds the current web content version in its setting
                    // table; without that database nothing is checked.
                    var db = GaldaVex.Plugin.Storage.GetBookDB("0");
                    if (db == null)
                        break;

                    try
                    {
                        // A missing or non-numeric stored value makes int.Parse throw, which the
                        // outer catch swallows.
                        var webversion = int.Parse(db.Scalar<string>("select value from setting where name='webversion'"));
                        if (webversion >= 0 )
                        {
                            // The check runs on a new thread so the message handler returns at
                            // once; every failure inside it is swallowed.
                            var task = new ThreadStart(() =>
                            {
                                using (WebClient wc = new WebClient())
                                {
                                    wc.Encoding = Encoding.UTF8;

                                    try
                                    {
                                        var setting = wc.DownloadString("http://updates.example/index.php/setting/getsetting");
                                        var json = JsonMapper.ToObject(setting);
                                        if (json.IsArray)
                                        {
                                            int newwebversion = 0;

                                            // Scans the remote settings array for the name
                                            // webversion; a later match overwrites an earlier one,
                                            // and no match leaves 0.
                                            for (int i = 0; i < json.Count; i++)
                                            {
                                                if (json[i] != null && json[i].IsObject && json[i].Contains("name") && json[i].Contains("value")
                                                    && json[i]["name"].ToString() == "webversion")
                                                {
                                                    newwebversion = int.Parse(json[i]["value"].ToString());
                                                }
                                            }
                                            if (webversion < newwebversion)
                                            {
                                                // The archive is downloaded to a temp file and
                                                // opened as a zip before being moved, so a download
                                                // that is not a readable zip throws and never
                                                // becomes upgrade.pak.
                                                var tmpfile = Path.GetTempFileName();
                                                wc.DownloadFile("http://updates.example/stores/webversion/www.zip", tmpfile);
                                                var zfile = new ICSharpCode.SharpZipLib.Zip.ZipFile(tmpfile);
                                                zfile.Close();
                                                Thread.Sleep(200);

                                                File.Move(tmpfile, FileSystem.CombineAppPath("upgrade.pak"));
                                                // The stored version is raised only after the
                                                // package is moved into place, so a failed move
                                                // keeps the old version and the next check tries
                                                // again.
                                                db.Execute("update setting set value=? where name='webversion'", newwebversion);
                                            }
                                        }
                                    }
                                    catch { }
                                    finally
                                    {
                                        wc.Dispose();
                                    }
                                }
                            });
                            new Thread(task).Start();
                        }
                    }
                    catch { }

                    break;
                case "lorlalix_returnlocalapp":
                    // Arguments are the serial, then the JSON result text.
                    if (message.Arguments.Count > 1)
                    {
                        string json = message.Arguments.GetString(1);
                        var serial = message.Arguments.GetString(0) ?? "";
                        Tuple<string, CefV8Value, CefV8Context> task;
                        // An unknown serial falls back to the latest request; the entry is removed
                        // either way, so a second reply with the same serial reaches only the
                        // fallback.
                        if (!checkLocalAppTasks.TryGetValue(serial, out task))
                        {
                            task = checkLocalAppTask;
                        }
                        checkLocalAppTasks.Remove(serial);
                        if(task != null)
                        {
                            // The callback runs in the stored context only if it is valid and
                            // Enter succeeds, with Exit paired after the call; the reply text
                            // becomes a JavaScript value through JSON2CefV8Value.
                            V8Task.Execute(task.Item3,(context)=>{
                                if (context.IsValid && context.Enter())
                                {
                                    task.Item2.ExecuteFunctionWithContext(context,null,new CefV8Value[] { JSON2CefV8Value(context, json) });
                                    context.Exit();
                                }
                            });
                        }
                    }
                    break;
                case "dispose":
                    break;
            }
            return false;
        }
    }
}
