/*
 * Two asynchronous plugin actions for the page. startup reports success when content/xxtebook.db
 * exists under FileSystem.WWWPath and an error otherwise. getChapter accepts a one-element array
 * holding a positive number and replies with a fixed prefix followed by that number. Any other
 * input gets callbackError, whose message shows how far validation got.
 */
using System;
using System.IO;
using GaldaVex.Lib;
using Xilium.CefGlue;

namespace GaldaVex.Plugin
{
    public sealed class XxtebookInit : PluginBase
    {
        [Async(true)]
        public void startup(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }

            // The file check needs no V8, so it runs before the context is entered.
            string path = FileSystem.Combine(FileSystem.WWWPath, "content/xxtebook.db");
            bool result = false;
            string message = "";

            result = File.Exists(path);

            CefV8Value cefValue;
            CefV8Exception exception;
            info.Context.Enter();

            if (result)
            {
                info.Context.TryEval(
                    string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false}});",
                    info.CallbackID, (int)PluginResult.Status.OK), out cefValue, out exception);
            }
            else
            {
                // The error text is placed inside single quotes in the generated script as it
                // stands.
                message = "源数据库丢失";
                info.Context.TryEval(
                    string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});",
                    info.CallbackID, (int)NavigateStatus.Unknow, message), out cefValue, out exception);
            }
            info.Context.Exit();
        }

        [Async(true)]
        public void getChapter(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }

            info.Context.Enter();

            CefV8Value cefValue;
            CefV8Exception exception;

            string message = "read data error";
            // Args must be JSON text; the array form is checked next.
            LitJson.JsonData args = LitJson.JsonMapper.ToObject(info.Args);
            if (args.IsArray && args.Count == 1)
            {
                message = "args ok";

                long chapterid = 0;
                if (args[0] != null)
                {
                    // Numbers of any JSON kind are accepted, and doubles are truncated: [12.9]
                    // gives 12. Inputs such as [0], [-3] or ["5"] leave chapterid at 0 or below
                    // and fail with "args ok", while a non-array or wrong count fails with "read
                    // data error".
                    if (args[0].IsDouble || args[0].IsInt || args[0].IsLong)
                    {
                        chapterid = args[0].IsDouble ? (long)(double)args[0] : (long)args[0];
                    }
                }

                if (chapterid > 0)
                {
                    message = "args checked";
                    // The reply is a quoted string of the prefix plus the id. Exit and return here
                    // keep the error callback below from also running.
                    info.Context.TryEval(
                        string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:'{2}'}});",
                        info.CallbackID, (int)PluginResult.Status.OK, "内容" + chapterid.ToString()), out cefValue, out exception);
                    info.Context.Exit();
                    return;
                }
            }


            // Reached for every failed check, with the last stage reached as the message.
            info.Context.TryEval(
                string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});",
                info.CallbackID, (int)NavigateStatus.Unknow, message), out cefValue, out exception);

            info.Context.Exit();
        }
    }
}
