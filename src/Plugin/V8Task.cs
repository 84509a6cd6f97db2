/*
 * Runs a delegate against a V8 context on that context's own thread by posting it as a CEF task.
 */
using System;
using Xilium.CefGlue;

namespace GaldaVex.Plugin {
	public sealed class V8Task : CefTask
	{
		private Action<CefV8Context> action;
		private CefV8Context context;

		public V8Task(CefV8Context context, Action<CefV8Context> action)
		{
			this.context = context;
			this.action = action;
		}

		protected override void Execute()
		{
			action.Invoke(context);
		}

		public static void Execute(CefV8Context context, Action<CefV8Context> action)
		{
			var taskRunner = context.GetTaskRunner();
			// Without a task runner, the action is dropped silently and never invoked.
			if(taskRunner!=null){
				taskRunner.PostTask(new V8Task(context,action));
			}
		}
	}
}
