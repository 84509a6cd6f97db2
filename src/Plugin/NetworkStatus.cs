/*
 * Reports network availability to the page. getConnectionInfo sends the current state at once,
 * then subscribes to the library's change event so that each later change goes to the same
 * callback id. Every report is sent through V8Task with keepCallback set to true, and its message
 * is "ethernet" when the network is available or "none" otherwise.
 */
using System;
using LitJson;
using Xilium.CefGlue;
using GaldaVex.Lib;

namespace GaldaVex.Plugin
{
    public sealed class NetworkStatus : PluginBase
    {
        [Async(true)]
        public void getConnectionInfo(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }

            // Inside this class the simple name NetworkStatus means the class itself, so the
            // library type is written with its full namespace.
            UpdateNetworkAvailable(info, GaldaVex.Lib.NetworkStatus.IsAvailable);

            // Each change event sends a new result to the callback id of this call, until the page's
            // context is released.
            EventHandler<GaldaVex.Lib.NetworkStatus.NetworkStatusChangedArgs> changed = null;
            // changed is declared before it is assigned so the handler can remove itself, which it
            // does on the first event after the context is gone.
            changed = delegate(object o, GaldaVex.Lib.NetworkStatus.NetworkStatusChangedArgs e)
            {
                if (!info.Context.IsValid)
                {
                    GaldaVex.Lib.NetworkStatus.AvailabilityChanged -= changed;
                    return;
                }
                UpdateNetworkAvailable(info, e.IsAvailable);
            };
            GaldaVex.Lib.NetworkStatus.AvailabilityChanged += changed;
        }

        private void UpdateNetworkAvailable(PluginTaskInfo info, bool available)
        {
            // A null info sends nothing.
            if (info != null)
            {
                V8Task.Execute(info.Context, delegate(CefV8Context context)
                {
                    if (context.IsValid && context.Enter())
                    {
                        CefV8Value outvalue;
                        CefV8Exception outexception;
                        context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:true,message:'{2}'}});", info.CallbackID, (int)PluginResult.Status.OK, available ? "ethernet" : "none"), out outvalue, out outexception);
                        context.Exit();
                    }
                });
            }
        }
    }
}
