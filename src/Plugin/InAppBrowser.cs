/*
 * Exposes a plugin call that reads a JSON array of arguments and forwards its first entry as a
 * "dev_tool" process message to the browser process.
 */
namespace GaldaVex.Plugin
{
    using GaldaVex.Browser;
    using LitJson;
    using System;
    using Xilium.CefGlue;

    public class InAppBrowser : PluginBase
    {
        [Async(true)]
        public void open(PluginTaskInfo info)
        {

            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }

            // The V8 context is entered before use and exited afterwards; an empty or non-array
            // argument sends nothing.
            info.Context.Enter();
            JsonData urls = JsonMapper.ToObject(info.Args);
            if (urls.IsArray && urls.Count > 0)
            {
                string url = urls[0].ToString();

                CefProcessMessage message = CefProcessMessage.Create("dev_tool");
                message.Arguments.SetString(0, url);
                info.Context.GetBrowser().SendProcessMessage(CefProcessId.Browser, message);
            }
            info.Context.Exit();

        }
    }
}
