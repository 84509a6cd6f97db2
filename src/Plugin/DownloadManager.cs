/*
 * Exposes Lib.DownloadManager to pages as plugin actions. Each action checks that the context is
 * valid, enters it, parses info.Args, calls the manager, and answers by evaluating script in the
 * page: cordova callbacks, alert or console.log. It then exits the context. message records how
 * far parsing got, so the console log and the error text show the stage reached. Only add and
 * getList carry [Async(true)].
 */
using System;
using System.Linq;
using GaldaVex.Lib;
using Xilium.CefGlue;

namespace GaldaVex.Plugin
{
    public sealed class DownloadManager : PluginBase
    {
        [Async(true)]
        public void add(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }

            info.Context.Enter();

            CefV8Value cefValue;
            CefV8Exception exception;

            String message = "read data error";
            try
            {
                // Args is a JSON object. title is read whenever url is present, and a failure in
                // either read lands in the catch, which logs to the console.
                LitJson.JsonData argsJson = LitJson.JsonMapper.ToObject(info.Args);
                if (argsJson.Contains("url"))
                {
                    message = "args ok";
                    string downloadurl = argsJson["url"].ToString();
                    string bookname = argsJson["title"].ToString();

                    // The manager's reply is a code or a task id. "" shows an alert and returns at
                    // once, skipping the console log. "1" and "2" each show an alert, the latter
                    // naming MAX_TASKS, and make no callback. Any other value is a task id whose
                    // JSON, from get, becomes the success message.
                    string jsonstr = Lib.DownloadManager.add(bookname,downloadurl);
                    if (jsonstr == "")
                    {
                        info.Context.TryEval("alert(" + PluginBase.JSString("下载地址解析失败") + ")", out cefValue, out exception);
                        info.Context.Exit();
                        return;
                    }
                    else if (jsonstr == "1")
                    {
                        info.Context.TryEval("alert(" + PluginBase.JSString("下载任务已存在") + ")", out cefValue, out exception);
                    }
                    else if (jsonstr == "2")
                    {
                        info.Context.TryEval("alert(" + PluginBase.JSString("下载任务不能超过" + Lib.DownloadManager.MAX_TASKS + "个") + ")", out cefValue, out exception);
                    }
                    else
                    {
                        // Doubled braces produce literal braces, the callback id goes inside
                        // single quotes, and jsonstr is inserted raw as an object literal. An
                        // example result is
                        // window.cordova.callbackSuccess('DM1',{status:<OK>,keepCallback:false,message:{...}});
                        jsonstr = Lib.DownloadManager.get(jsonstr);
                        info.Context.TryEval(
                            string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:{2}}});",
                            info.CallbackID, (int)PluginResult.Status.OK, jsonstr), out cefValue, out exception);
                    }
                }

                info.Context.TryEval("console.log('add'," + PluginBase.JSString(message) + ")", out cefValue, out exception);

            }
            catch (Exception er)
            {
                info.Context.TryEval("console.log('add'," + PluginBase.JSString(message + ", err:" + er.Message + ", StackTrace:\r\n" + er.StackTrace) + ")", out cefValue, out exception);
            }
            info.Context.Exit();
        }

        [Async(true)]
        public void getList(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }

            info.Context.Enter();

            CefV8Value cefValue;
            CefV8Exception exception;

            String message = "read data error";
            try
            {
                // The list JSON is inserted unquoted as the message. Any exception instead calls
                // callbackError with status NavigateStatus.Unknow and a quoted message.
                string json = Lib.DownloadManager.getList();

                info.Context.TryEval(
                    string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:{2}}});",
                    info.CallbackID, (int)PluginResult.Status.OK, json), out cefValue, out exception);

            }
            catch (Exception er)
            {
                info.Context.TryEval(
                    string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});",
                    info.CallbackID, (int)NavigateStatus.Unknow, PluginBase.JSString(message + ", err:" + er.Message)), out cefValue, out exception);
            }

            info.Context.Exit();
        }

        public void get(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }

            info.Context.Enter();

            CefV8Value cefValue;
            CefV8Exception exception;

            String message = "read data error";
            try
            {
                // Wrapping Args in brackets and taking element 0 lets a bare value parse. "\"t1\""
                // gives the string t1. A non-string id makes no callback and logs "read data
                // error".
                LitJson.JsonData taskidJson = LitJson.JsonMapper.ToObject("[" + info.Args + "]")[0];
                if (taskidJson.IsString)
                {
                    message = "args ok: " + info.Args;
                    string taskid = taskidJson.ToString();
                    string jsonstr = Lib.DownloadManager.get(taskid);
                    info.Context.TryEval(
                            string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:{2}}});",
                            info.CallbackID, (int)PluginResult.Status.OK, jsonstr), out cefValue, out exception);
                }

                info.Context.TryEval("console.log('get'," + PluginBase.JSString(message) + ")", out cefValue, out exception);

            }
            catch (Exception er)
            {
                info.Context.TryEval("console.log('get'," + PluginBase.JSString(message + ", err:" + er.Message) + ")", out cefValue, out exception);
            }
            info.Context.Exit();
        }

        public void pause(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }

            info.Context.Enter();

            CefV8Value cefValue;
            CefV8Exception exception;

            String message = "read data error";
            try
            {
                // Args "[]" becomes [[]], whose element is an empty array; that case means pause
                // every task.
                LitJson.JsonData taskidJson = LitJson.JsonMapper.ToObject("[" + info.Args + "]")[0];
                if (taskidJson.IsString)
                {
                    message = "args ok";
                    string taskid = taskidJson.ToString();
                    bool result = Lib.DownloadManager.pause(taskid);
                    // A false result from the manager makes no callback, and the console then
                    // shows only "args ok".
                    if (result)
                    {
                        message = "pause ok: " + taskid;
                        info.Context.TryEval(
                            string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false}});",
                            info.CallbackID, (int)PluginResult.Status.OK), out cefValue, out exception);
                    }
                }
                else if (taskidJson.IsArray && taskidJson.Count == 0)
                {
                    message = "pause all ok";
                    // Pausing all always reports success; pauseAll returns nothing to check.
                    Lib.DownloadManager.pauseAll();
                    info.Context.TryEval(
                        string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false}});",
                        info.CallbackID, (int)PluginResult.Status.OK), out cefValue, out exception);
                }

                info.Context.TryEval("console.log('pause'," + PluginBase.JSString(message) + ")", out cefValue, out exception);

            }
            catch (Exception er)
            {
                info.Context.TryEval("console.log('pause'," + PluginBase.JSString(message + ", err:" + er.Message) + ")", out cefValue, out exception);
            }
            info.Context.Exit();
        }

        public void start(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }

            info.Context.Enter();

            CefV8Value cefValue;
            CefV8Exception exception;

            String message = "read data error";
            try
            {
                LitJson.JsonData taskidJson = LitJson.JsonMapper.ToObject("[" + info.Args + "]")[0];
                if (taskidJson.IsString)
                {
                    message = "args ok";
                    string taskid = taskidJson.ToString();
                    // As with pause, a false result leaves the caller without any callback, and
                    // only the console log records it.
                    bool result = Lib.DownloadManager.start(taskid);
                    if (result)
                    {
                        message = "start ok: " + taskid;
                        info.Context.TryEval(
                            string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false}});",
                            info.CallbackID, (int)PluginResult.Status.OK), out cefValue, out exception);
                    }
                }

                info.Context.TryEval("console.log('start'," + PluginBase.JSString(message) + ")", out cefValue, out exception);

            }
            catch (Exception er)
            {
                info.Context.TryEval("console.log('start'," + PluginBase.JSString(message + ", err:" + er.Message) + ")", out cefValue, out exception);
            }
            info.Context.Exit();
        }

        public void remove(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }

            info.Context.Enter();

            CefV8Value cefValue;
            CefV8Exception exception;

            String message = "read data error";
            try
            {
                LitJson.JsonData taskidJson = LitJson.JsonMapper.ToObject("[" + info.Args + "]")[0];
                if (taskidJson.IsString)
                {
                    message = "args ok";
                    string taskid = taskidJson.ToString();
                    // remove's outcome is not checked; success is reported as soon as it returns.
                    Lib.DownloadManager.remove(taskid);
                    info.Context.TryEval(
                        string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false}});",
                        info.CallbackID, (int)PluginResult.Status.OK), out cefValue, out exception);
                }

                info.Context.TryEval("console.log('remove'," + PluginBase.JSString(message) + ")", out cefValue, out exception);

            }
            catch (Exception er)
            {
                info.Context.TryEval("console.log('remove'," + PluginBase.JSString(message + ", err:" + er.Message) + ")", out cefValue, out exception);
            }
            info.Context.Exit();
        }
    }
}
