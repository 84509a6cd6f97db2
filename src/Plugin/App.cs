/*
 * Plugin action that, inside a valid V8 context, sends an "app_show" process message to the
 * browser process and leaves the context again.
 */
using System;

using Xilium.CefGlue;

namespace GaldaVex.Plugin
{
	public sealed class App : PluginBase
	{
		[Async(true)]
		public void show (PluginTaskInfo info)
		{
			if (!info.Context.IsValid) {
				Console.WriteLine("context is invalid");
				return;
			}
			
			if (info.Context.Enter()) {
				var msg = CefProcessMessage.Create("app_show");
				info.Context.GetBrowser().SendProcessMessage(CefProcessId.Browser, msg);
				info.Context.Exit();
			} 
		}
	}
}
