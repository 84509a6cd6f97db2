/*
 * Implements native functions that page JavaScript calls, and turns those calls into plugin calls.
 * Execute picks a route by function name: "plugin_exec" hands its arguments back to the page's own
 * cordova.exec, while "prompt" and "CordovaExec" each extract a service, an action, a callback id
 * and an argument string. Those four values choose a plugin through PluginFactory. The plugin
 * either runs at once and returns a value, or is posted to the current thread's task runner.
 * Failures and unknown services or actions are written to the plugin log and are not raised into
 * JavaScript.
 */
using System;
using LitJson;
using Xilium.CefGlue;
using GaldaVex.Lib;
using GaldaVex.Plugin;

namespace GaldaVex.Browser.Remote
{
    /// <summary>
    /// 客户端API的C#实现，对应h5版本的www/client/cordova.js
    /// </summary>
    internal sealed class V8Handler : CefV8Handler
    {
        /// <summary>
        /// The V8 context this handler was created for, which is passed to each plugin so it can
        /// reach the page.
        /// </summary>
        private CefV8Context _context;
        public V8Handler(CefV8Context context)
        {
            _context = context;
        }

        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            // Stays undefined unless a synchronous plugin returns a value, so asynchronous calls
            // and every failure give undefined to JavaScript.
            returnValue = CefV8Value.CreateUndefined();
            exception = null;

            bool success = false;
            string service = "";
            string action = "";
            string callbackId = "";
            string args = "";

            try
            {
                switch (name)
                {
                    case "plugin_exec":
                        // A released context is ignored silently, and returning true still tells
                        // V8 the function was handled.
                        if (!_context.IsValid)
                        {
                            return true;
                        }
                        // Exit is called only when Enter succeeded, which keeps the enter and exit
                        // calls paired.
                        if(_context.Enter())
				        {
                            CefV8Value global = _context.GetGlobal();
					        if(global.HasValue("cordova"))
					        {
						    CefV8Value cordova = global.GetValue("cordova");
						    if(cordova.HasValue("exec"))
						    {
							CefV8Value exec = cordova.GetValue("exec");
							exec.ExecuteFunction(cordova, arguments);
						    }
					        }
					        _context.Exit();
				        }          
                        return true;

                    case "prompt":
				// The second argument carries four leading characters before a JSON array of
				// [service, action, callback id]. The first argument holds the action's arguments.
				string data = arguments[1].GetStringValue().Substring(4);
				// For example, if the text after the first four characters is ["Net","get","cb7"],
				// then service is Net, action is get and the callback id is cb7.
				JsonData json = JsonMapper.ToObject(data);
				if (json.Count == 3)
                        {
                            service = json[0].ToString();
                            action = json[1].ToString();
                            // A callback id given as an array or an object is kept as its JSON
                            // text.
                            callbackId = json[2].IsArray || json[2].IsObject ? json[2].ToJson() : json[2].ToString();
                            args = arguments[0].GetStringValue();

                            success = true;
                        }
                        break;

                    case "CordovaExec":
                        // The argument order here is callback id, service, action, args, which
                        // differs from "prompt".
                        if (arguments.Length == 4)
                        {
                            callbackId = arguments[0].GetStringValue();
                            service = arguments[1].GetStringValue();
                            action = arguments[2].GetStringValue();
                            args = arguments[3].GetStringValue();
                            success = true;
                        }
                        break;
                    default:
                        // The unknown name is reported as a V8 exception, and because success
                        // stays false no plugin runs.
                        exception = "not defined";
                        break;
                }

                if (success)
                {
                    Log.log(service + "::" + action + "|" + callbackId + "|" + args + "\r\n\r\n", "_plugin.txt");
                    bool isFlag = false;
                    PluginBase plugin = PluginFactory.Create(service);
                    if (plugin != null)
                    {
                        // When Init returns false, the call is only logged and JavaScript gets
                        // undefined.
                        if (plugin.Init(callbackId, action, _context, args))
                        {
                            // 如果执行的时间过长，需要丢入任务线程队列执行
                            isFlag = plugin.Async(action);
                            if (isFlag)
                            {
                                // The plugin itself is the posted task, so nothing it produces can
                                // come back through returnValue here.
                                CefTaskRunner.GetForCurrentThread().PostTask(plugin);
                            }
                            else
                            {
                                returnValue = plugin.Exec();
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
                Log.log(string.Format("*-*Uncatch Exception:{0}:{1},{2}\r\n###$|{3}\r\n###$|StackTrace:\r\n{4}\r\n\r\n", service, action, callbackId, e.Message, e.StackTrace), "_plugin.txt");
            }

            // Always true, so V8 treats every name as handled, even after an exception has been
            // caught and logged.
            return true;
        }
    }
}
