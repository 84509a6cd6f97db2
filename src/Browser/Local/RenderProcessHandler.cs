using System;
using System.Linq;
using System.Text;
using System.Threading;
using GaldaVex.Plugin;
using Xilium.CefGlue;

namespace GaldaVex.Browser.Local
{
    internal sealed class RenderProcessHandler : CefRenderProcessHandler
    {
        /// <summary>
        /// Set by OnBrowserCreated to the first browser seen; later browsers do not replace it, and
        /// it is cleared only when that same browser is destroyed.
        /// </summary>
        private CefBrowser _browser;

        /// <summary>
        /// Returning true tells CEF to cancel the navigation. Only user link clicks are examined.
        /// .epub links are cancelled and their URL is sent to the browser process as argument 0 of
        /// a "download" message. .zip links are cancelled with nothing sent, and every other
        /// navigation goes ahead. EndsWith is case-sensitive and compares the whole URL, so
        /// "a.EPUB" or "a.epub?x=1" fall through to false.
        /// </summary>
        protected override bool OnBeforeNavigation(
            CefBrowser browser,
            CefFrame frame,
            CefRequest request,
            CefNavigationType navigationType,
            bool isRedirect)
        {
            if (navigationType == CefNavigationType.LinkClicked)
            {
                if (request.Url.EndsWith(".epub"))
                {
                    var msg = CefProcessMessage.Create("download");
                    msg.Arguments.SetString(0, request.Url);
                    browser.SendProcessMessage(CefProcessId.Browser, msg);
                    return true;
                }
                else if (request.Url.EndsWith(".zip"))
                {
                    return true;
                }
            }

            return false;
        }

        protected override void OnUncaughtException(CefBrowser browser, CefFrame frame, CefV8Context context, CefV8Exception exception, CefV8StackTrace stackTrace)
        {
            // Only the exception message is written to _err.txt; the frame, context and stack
            // trace are not logged.
            Lib.Log.log("OnUncaughtException:" + (exception == null ? "no error message" : exception.Message) + "\r\n\r\n", "_err.txt");
        }

        protected override void OnWebKitInitialized()
        {
            // Registering in OnWebKitInitialized makes the "db" script from the embedded resources
            // available to every context in this process; the null handler means no native
            // function backs it.
            CefRuntime.RegisterExtension("db", GaldaVex.Properties.Resources.db, null);
        }

        protected override void OnContextCreated(CefBrowser browser, CefFrame frame,
            CefV8Context context)
        {
            // Pages on any other scheme get no native bindings at all, so prompt keeps its normal
            // browser behaviour there.
            if (!frame.Url.StartsWith("xxt://") && !frame.Url.StartsWith("mmx://"))
            {
                return;
            }

            var globalObject = context.GetGlobal();

            if (frame.Url.StartsWith("xxt://book/") || frame.Url.StartsWith("xxt://www/android_asset/book/"))
            {
                bool escaped = true;
                string id = "";
                var uri = new Uri(frame.Url);
                if (uri.Host == "book")
                {
                    id = uri.Segments[1].TrimEnd('/');
                }
                else
                {
                    id = uri.Segments[3].TrimEnd('/');
                }

                if (escaped)
                {
                    // Replaces window.prompt with a read-only native function bound to this
                    // context and book id; BookV8Handler.Execute receives the name "prompt".
                    globalObject.SetValue(
                        "prompt",
                        CefV8Value.CreateFunction("prompt", new BookV8Handler(context, id)),
                        CefV8PropertyAttribute.ReadOnly);

                }
                else
                {
                    var cordovaNative = CefV8Value.CreateObject(null);
                    cordovaNative.SetValue(
                        "bookid",
                        CefV8Value.CreateString(id),
                        CefV8PropertyAttribute.ReadOnly);
                    cordovaNative.SetValue(
                        "exec",
                        CefV8Value.CreateFunction("exec", new BookV8Handler(context, id)),
                        CefV8PropertyAttribute.ReadOnly);
                    globalObject.SetValue(
                        "_cordovaNative",
                        cordovaNative,
                        CefV8PropertyAttribute.ReadOnly);
                }
                
            }
            else
            {
                // Other pages on the two schemes share the same prompt bridge with book id "0";
                // the version check below reads its setting from book database "0" too.
                globalObject.SetValue(
                        "prompt",
                        CefV8Value.CreateFunction("prompt", new BookV8Handler(context, "0")),
                        CefV8PropertyAttribute.ReadOnly);
            }
            
            // An existing external object is kept and only extended; a new read-only empty object
            // is created only when none exists.
            if (!globalObject.HasValue("external"))
            {
                globalObject.SetValue("external", CefV8Value.CreateObject(null), CefV8PropertyAttribute.ReadOnly);
            }

            CefV8Value external = globalObject.GetValue("external");

            external.SetValue("CordovaExec",
              CefV8Value.CreateFunction("CordovaExec", new V8Handler(context)),
              CefV8PropertyAttribute.ReadOnly);

            // Set after every function above is installed, so a page that checks _nativeReady sees
            // it only once the bindings exist; attribute None leaves it writable by the page.
            globalObject.SetValue("_nativeReady", CefV8Value.CreateBool(true), CefV8PropertyAttribute.None);
        }

        protected override void OnContextReleased(CefBrowser browser, CefFrame frame,
            CefV8Context context)
        {
        }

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
        /// Always returns false, even for messages it acts on. "dispose" is recognised and ignored,
        /// and unknown names fall through to false as well.
        /// </summary>
        protected override bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message)
        {
            if (!message.IsValid)
                return false;

            if (message.Name == "dispose")
            {
            }
            else if (message.Name == "check_web_version")
            {
                // Reads the stored webversion from book database "0". A missing or non-numeric
                // value makes int.Parse throw, and the empty catch below then skips the check
                // without notice.
                var conn = Storage.GetBookDB("0");
                if (conn != null)
                {
                    try
                    {
                        int oldversion = int.Parse(conn.Scalar<string>("select value from setting where name='webversion'"));
                        if (oldversion >= 0)
                        {
                            // Network work runs on a new thread so the render thread is not
                            // blocked; every failure inside is swallowed by the inner catch.
                            ThreadStart starter = delegate
                            {
                                using (System.Net.WebClient client = new System.Net.WebClient())
                                {
                                    client.Encoding = Encoding.UTF8;
                                    try
                                    {
                                        var ret = client.DownloadString("http://updates.example/index.php/setting/getsetting");
                                        LitJson.JsonData versionjd = LitJson.JsonMapper.ToObject(ret);
                                        // The reply must be a JSON array of objects with name and
                                        // value. The last entry named webversion wins, and without
                                        // one newversion stays 0. For example, stored 3 and a
                                        // reply of [{"name":"webversion","value":"5"}] gives 3 <
                                        // 5, which triggers the download.
                                        if (versionjd.IsArray)
                                        {
                                            int newversion = 0;
                                            for (int index = 0; index < versionjd.Count; index++)
                                            {
                                                if (versionjd[index] != null && versionjd[index].IsObject && versionjd[index].Contains("name") && versionjd[index].Contains("value")
                                                    && versionjd[index]["name"].ToString() == "webversion")
                                                {
                                                    newversion = int.Parse(versionjd[index]["value"].ToString());
                                                }
                                            }

                                            if (oldversion < newversion)
                                            {
                                                // The package goes to a temp file first. Opening it
                                                // with SharpZipLib throws on a corrupt archive,
                                                // which aborts before the move and the version
                                                // update. The file is closed and given 200 ms before
                                                // File.Move renames it to upgrade.pak in the app
                                                // folder. Move throws if upgrade.pak already exists,
                                                // and that also leaves the stored version unchanged.
                                                var zipfile = System.IO.Path.GetTempFileName();
                                                client.DownloadFile("http://updates.example/stores/webversion/www.zip", zipfile);

                                                ICSharpCode.SharpZipLib.Zip.ZipFile z = new ICSharpCode.SharpZipLib.Zip.ZipFile(zipfile);
                                                z.Close();
                                                System.Threading.Thread.Sleep(200);

                                                System.IO.File.Move(zipfile, Lib.FileSystem.CombineAppPath("upgrade.pak"));
                                                // The new version is recorded only after upgrade.pak
                                                // is in place, so a failed download or move is
                                                // retried on the next check.
                                                conn.Execute("update setting set value=? where name='webversion'", newversion);
                                            }
                                        }
                                    }
                                    catch { }
                                    client.Dispose();
                                }
                            };
                            new System.Threading.Thread(starter).Start();
                        }
                    }
                    catch { }
                }
            }
            else if (message.Name == "weblink")
            {
                // The argument has the form "target|param". For "abc|x'y", the page runs
                // XXT_openFromExternal('abc','x\'y'). Without a '|', param is empty, and any text
                // after a second '|' is dropped. Escaping keeps quotes and line breaks in either
                // part from ending the generated string literal.
                string link = message.Arguments.GetString(0);
                string[] parts = link.Split('|');
                string param = "";
                if (parts.Length > 1)
                    param = parts[1];
                browser.GetMainFrame().ExecuteJavaScript("XXT_openFromExternal('" + EscapeJsString(parts[0]) + "','" + EscapeJsString(param) + "')", null, 0);
            }

            return false;
        }

        private static string EscapeJsString(string value)
        {
            // Backslashes are doubled first so the backslashes added by the later replacements are
            // not doubled again: a\'b becomes a\\\'b. Only these four characters are escaped.
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// One instance is created per installed function, holding the V8 context and book id it
        /// was bound with; Execute uses both for every call.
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

            /// <summary>
            /// Always returns true with no script exception except for an unknown function name.
            /// returnValue stays undefined unless a synchronous plugin produces a value. Parse,
            /// lookup and plugin failures are logged to _plugin.txt rather than raised in
            /// JavaScript.
            /// </summary>
            protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
            {
                returnValue = CefV8Value.CreateUndefined();
                exception = null;

                bool is_success = false;
                string service = "";
                string callbackId = "";
                string action = "";
                string args = "";
                try
                {
                    switch (name)
                    {
                        case "exec":
                            // exec(service, action, callbackId, args) needs exactly four
                            // arguments; any other count leaves is_success false, and the call
                            // does nothing.
                            if (arguments.Length == 4)
                            {
                                service = arguments[0].GetStringValue();
                                action = arguments[1].GetStringValue();
                                callbackId = arguments[2].GetStringValue();

                                args = arguments[3].GetStringValue();

                                is_success = true;
                            }
                            break;
                        // The prompt form sends JSON arguments as the first argument and "gap:"
                        // plus a JSON array [service, action, callbackId] as the second. For
                        // example, prompt('["select 1"]',
                        // 'gap:["Storage","executeSql","Storage1"]'). Second arguments without the
                        // "gap:" prefix are ignored. A call with fewer than two arguments throws
                        // and is logged by the outer catch.
                        case "prompt":
                            {
                                string arg = arguments[1].GetStringValue();
                                if (!arg.StartsWith("gap_poll:") && arg.StartsWith("gap:"))
                                {
                                    LitJson.JsonData json = null;
                                    try
                                    {
                                        json = LitJson.JsonMapper.ToObject(arg.Substring(arg.IndexOf(':') + 1));
                                    }
                                    catch (Exception er)
                                    {
                                        System.IO.File.AppendAllText("_plugin.txt", er.Message + "\r\n" + arguments[1].GetStringValue() + "\r\n" + er.StackTrace + "\r\n");
                                        // A header that is not valid JSON is logged to _plugin.txt
                                        // in the working directory, and the call is dropped.
                                        break;
                                    }

                                    // The header array needs exactly three entries; any other
                                    // length silently ignores the call.
                                    if (json.Count == 3)
                                    {
                                        service = json[0].ToString();
                                        action = json[1].ToString();
                                        callbackId = json[2].ToString();
                                        args = arguments[0].GetStringValue();
                                        is_success = true;
                                    }
                                }
                            }
                            break;
                        default:
                            exception = "not defined:" + name;
                            Lib.Log.log(exception + "\r\n\r\n", "_bbb.txt");
                            break;
                    }

                    if (is_success)
                    {
                        // Storage calls are tied to this context's book by editing the JSON array
                        // text. For book 42, openDatabase with ["main"] becomes openBookDatabase
                        // with ["main","42"], and executeSql with ["select 1"] becomes
                        // ["42","select 1"]. The Length > 1 check skips the edit for empty or
                        // one-character args.
                        if (action == "openDatabase"
                            && service == "Storage")
                        {
                            action = "openBookDatabase";
                            if (args.Length > 1)
                            {
                                args = args.Substring(0, args.Length - 1) + ",\"" + _bookid + "\"]";
                            }
                        }
                        else if ((action == "executeSql" || action == "executeSqlExt")
                            && service == "Storage")
                        {
                            if (args.Length > 1)
                            {
                                args = "[\"" + _bookid + "\"," + args.Substring(1);
                            }
                        }

                        Lib.Log.log(service + "::" + action + "|" + callbackId + "|" + args + "\r\n\r\n", "_plugin.txt");

                        bool is_async = false;
                        // PluginFactory returning null, or Init returning false, is only logged.
                        // When plugin.Async reports the action as asynchronous, the plugin itself
                        // is posted to this thread's CEF task runner, and Execute returns
                        // undefined at once. Otherwise Exec runs inline, and its value becomes the
                        // JavaScript return value.
                        PluginBase plugin = PluginFactory.Create(service);
                        if (plugin != null)
                        {
                            if (plugin.Init(callbackId, action, _context, args))
                            {
                                is_async = plugin.Async(action);
                                if (is_async)
                                {
                                    Xilium.CefGlue.CefTaskRunner.GetForCurrentThread().PostTask(plugin);
                                }
                                else
                                {
                                    try
                                    {
                                        returnValue = plugin.Exec();
                                    }
                                    catch (Exception er)
                                    {
                                        GaldaVex.Lib.Log.log(string.Format("*-*Execute Action Error:{0}:{1},{2}\r\nerror:{3}\r\n\r\n",
                                                service, action, callbackId, er.Message), "_plugin.txt");
                                    }
                                }
                            }
                            else
                                GaldaVex.Lib.Log.log(string.Format("*-*Unsupport Action:{0}:{1},{2}\r\n\r\n",
                                    service, action, callbackId), "_plugin.txt");

                        }
                        else
                            GaldaVex.Lib.Log.log(string.Format("*-*Unsupport Service:{0}:{1},{2}\r\n\r\n",
                                    service, action, callbackId), "_plugin.txt");

                    }
                }
                catch (Exception er)
                {
                    GaldaVex.Lib.Log.log(string.Format("*-*Uncatch Exception:{0}:{1},{2}\r\n###$|{3}\r\n###$|StackTrace:\r\n{4}\r\n\r\n",
                              service, action, callbackId, er.Message, er.StackTrace), "_plugin.txt");
                }

                return true;
            }
        }
    }
}
