/*
 * Gives the page a pause call. It checks and enters the V8 context, then pauses through
 * DownloadPlugin and answers the Cordova callback once with keepCallback false. On an exception it
 * logs the message and stack to the page console instead, and it exits the context either way.
 */
using System;

namespace GaldaVex.Plugin
{
	using Xilium.CefGlue;


	public sealed class XxtebookManager : PluginBase
	{
		[Async(true)]
		public void pause(PluginTaskInfo info)
		{			
			if (!info.Context.IsValid)
			{
				Console.WriteLine("context is invalid");
				return;
			}
			if (info.Context.Enter())
			{
				CefV8Value retval;
				CefV8Exception exp;
				String err = "read data error";
				try
				{
					DownloadPlugin.setPause();		
					info.Context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:{2}}});", info.CallbackID, (int)PluginResult.Status.OK, 4), out retval, out exp);					
				}
				catch (Exception ex)
				{
					info.Context.TryEval("console.log('pause'," + JSString(err + ", err:" + ex.Message + ", StackTrace:\r\n" + ex.StackTrace, "\"") + ")", out retval, out exp);
				}
				info.Context.Exit();
			}
			
		}
	}
}
