/*
 * Dispatches named actions to public methods of the derived plugin, found by reflection and cached
 * per name. Init queues a task record for each accepted call. Exec then runs the newest queued
 * call at once and returns its value, while Execute runs the oldest one as a CEF task and drops
 * its result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xilium.CefGlue;

namespace GaldaVex.Plugin
{
	public abstract class PluginBase : CefTask
	{
		protected PluginBase () {}

		public bool Init (string callbackID, string action, CefV8Context context, string args)
		{
			if (string.IsNullOrEmpty (action)) {
				return false;
			}

			// An unknown name returns false and queues nothing.
			if (!Methods.ContainsKey (action)) {
				var method = this.GetType ().GetMethod (action);
				if (method == null) {
					return false;
				}
								
				Methods.Add (action, new PluginMethodInfo (method));
			}

			Actions.Enqueue (new PluginTaskInfo (callbackID, action, context, args));
			
			return true;
		}

		public bool Async (string action)
		{
			return !string.IsNullOrEmpty (action) && Methods.ContainsKey (action) && Methods [action].Async;
		}

		public CefV8Value Exec()
		{
			if (Actions.Count == 0) {
				return CefV8Value.CreateUndefined ();
			}

			// The call just queued is the last; async calls queued before it keep their turn.
			for (int i = 1; i < Actions.Count; i++) {
				// With three queued, two rotations move the older pair behind, in order, leaving
				// the newest in front.
				Actions.Enqueue (Actions.Dequeue ());
			}
			var info = Actions.Dequeue ();
			return Methods [info.Action].Method.Invoke (this, new object[] { info }) as CefV8Value;
		}

		protected override void Execute()
		{
			if (Actions.Count == 0) {
				return;
			}

			var info = Actions.Dequeue ();
			Methods [info.Action].Method.Invoke (this, new object[] { info });
		}

		private readonly Dictionary<string, PluginMethodInfo> Methods = new Dictionary<string, PluginMethodInfo>();
		private readonly Queue<PluginTaskInfo> Actions = new Queue<PluginTaskInfo>();

		public static string JSString(string text, string quote = "\"")
		{
			// Example: a"b gives "a\"b"; CR is dropped and LF becomes an escaped CRLF.
			return String.Format ("{0}{1}{0}", quote, text.Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\r\\n").Replace(quote, "\\" + quote));
		}
	}
}
