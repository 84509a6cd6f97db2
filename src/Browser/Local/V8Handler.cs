/*
 * Routes JavaScript calls bound to this handler into native plugins. "plugin_exec" forwards its
 * arguments to the page's global cordova.exec. "prompt" and "CordovaExec" both unpack a service,
 * an action, a callback id and an argument string, in different orders. A plugin is then created
 * by service name, initialised with the context, and either run inline (its result goes back to
 * JS) or posted to the current thread's CEF task runner. Dispatches, unsupported services or
 * actions, and exceptions are appended to _plugin.txt.
 */
using GaldaVex.Plugin;
using LitJson;
using System;
using Xilium.CefGlue;

namespace GaldaVex.Browser.Local {
    internal sealed class V8Handler : CefV8Handler {
        /// <summary>
        /// Captured at construction; every call enters it, and it is handed to each plugin's Init.
        /// </summary>
        private CefV8Context _context;

        public V8Handler(CefV8Context context) {
            _context = context;
        }
        //name 是调用的方法名
        //arguments 是参数列表
        //returnValue 是需要返回给JS的CefV8Value类型对象
        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception) {
            // Set first so that async calls, invalid input and caught exceptions all give JS
            // undefined.
            returnValue = CefV8Value.CreateUndefined();

            exception = null;
            bool valid = false;
            string service = "";
            string action = "";
            string callbackId = "";
            string args = "";
            CefV8Value global;
            CefV8Value cordova;
            CefV8Value exec;

            JsonData o;
            bool async;
            PluginBase plugin;
            try {
                switch (name)
                {
                    case "plugin_exec":
                        // A context that is no longer valid drops the call silently.
                        if (!_context.IsValid) {
                            return true;
                        }

                        // Enter and Exit are paired so the context is entered only while
                        // cordova.exec is looked up and called.
                        if (_context.Enter()) {
                            global = _context.GetGlobal();
                            if (global.HasValue("cordova")) {
                                cordova = global.GetValue("cordova");
                                if (cordova.HasValue("exec")) {
                                    exec = cordova.GetValue("exec");
                                    // The caller's arguments pass straight through, with cordova
                                    // as this; if cordova or exec is missing, nothing runs.
                                    exec.ExecuteFunction(cordova, arguments);
                                }
                            }
                            _context.Exit();
                        }
                        return true;
                    case "prompt":
                        // The first four characters are skipped before the JSON parse; the array
                        // must hold exactly three items: service, action and callback id.
                        o = JsonMapper.ToObject(arguments[1].GetStringValue().Substring(4));
                        // Any other item count leaves valid false, so no plugin runs and nothing
                        // is logged.
                        if (o.Count == 3) {
                            service = o[0].ToString();
                            action = o[1].ToString();
                            // Arrays and objects are re-serialised to JSON text, so the callback
                            // id is always a string; a number 5 becomes "5".
                            callbackId = o[2].IsArray || o[2].IsObject ? o[2].ToJson() : o[2].ToString();
                            // Reading arguments[1] above needs at least two arguments; fewer
                            // throws into the catch below.
                            args = arguments[0].GetStringValue();
                            valid = true;
                        }
                        break;
                    case "CordovaExec":
                        // Any other argument count is ignored without an error.
                        if (arguments.Length == 4) {
                            // The order here is callback id, service, action, arguments, unlike
                            // prompt.
                            callbackId = arguments[0].GetStringValue();
                            service = arguments[1].GetStringValue();
                            action = arguments[2].GetStringValue();
                            args = arguments[3].GetStringValue();
                            valid = true;
                        }

                        break;
                    default:
                        // A non-null exception string makes CEF throw this message in the calling
                        // script.
                        exception = "not defined";
                        break;
                }


                if (valid) {
                    Lib.Log.log(service + "::" + action + "|" + callbackId + "|" + args + "\r\n\r\n", "_plugin.txt");

                    async = false;
                    // Null means no plugin exists for the service, handled by the final else.
                    plugin = PluginFactory.Create(service);

                    if (plugin != null) {
                        // Init returning false means the action is unsupported.
                        if (plugin.Init(callbackId, action, _context, args)) {
                            async = plugin.Async(action);
                            if (async) {
                                // The async path returns undefined immediately; the plugin already
                                // holds the callback id from Init.
                                CefTaskRunner.GetForCurrentThread().PostTask(plugin);
                            } else {
                                returnValue = plugin.Exec();
                            }
                        } else {
                            Lib.Log.log(String.Format("*-*Unsupport Action:{0}:{1},{2}\r\n\r\n", service, action, callbackId), "_plugin.txt");
                        }

                    } else {
                        Lib.Log.log(String.Format("*-*Unsupport Service:{0}:{1},{2}\r\n\r\n", service, action, callbackId), "_plugin.txt");
                    }
                }
            } catch (Exception ep) {
                // Exceptions, including a malformed prompt payload, are logged with message and
                // stack, then swallowed.
                Lib.Log.log(String.Format("*-*Uncatch Exception:{0}:{1},{2}\r\n###$|{3}\r\n###$|StackTrace:\r\n{4}\r\n\r\n", service, action, callbackId, ep.Message, ep.StackTrace), "_plugin.txt");
            }


            return true;

        }
    }
}
