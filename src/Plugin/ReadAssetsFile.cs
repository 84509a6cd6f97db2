/*
 * Reads a file below the application data folder as text and hands it back to page script through
 * the cordova success callback. Before the read, a path under the Android book asset prefix is
 * remapped to a books folder. The result must resolve inside the data folder. A bad argument, a
 * path outside the folder or a missing file each lead to the error callback.
 */
using System;
using System.IO;
using System.Text;
using LitJson;
using Xilium.CefGlue;

using GaldaVex.Lib;
using System.Windows.Forms;

namespace GaldaVex.Plugin
{
	public sealed class ReadAssetsFile : PluginBase
	{		
		[Async(true)]
		public void readAssetsFileAction (PluginTaskInfo info)
		{
			CefV8Value retval;
			CefV8Exception exception;
			string message = "read data error";
			if (!info.Context.IsValid) {
				Console.WriteLine ("context is invalid");
				return;
			}

			info.Context.Enter ();

			// Wrapping the args in brackets lets any JSON value parse; the first element is the
			// argument.
			JsonData data = JsonMapper.ToObject ("[" + info.Args + "]")[0];
			if (data.IsString) {
				message = "args ok";
				string path = (string)data;
				
				if (!String.IsNullOrEmpty (path)) {

					if (path.StartsWith ("/android_asset/book/")) {
						path = path.Replace ("/android_asset/book/", "/books/");
					}
					
					path = ResolveAssetPath (path);
					
					if (path != null && File.Exists (path)) {
						message = "args checked";
						var svgData = File.ReadAllText (path, Encoding.UTF8);
						// Keeps text from the first "<svg" on; if it is absent, IndexOf gives -1
						// and Max keeps everything.
						svgData = svgData.Substring (Math.Max (0, svgData.IndexOf ("<svg")));

						// Backslashes, single quotes and newlines are escaped so the text fits
						// inside the single-quoted script literal.
						info.Context.TryEval (string.Format ("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)NavigateStatus.OK, svgData.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "\\r\\n")), out retval, out exception);
						svgData = null;
						info.Context.Exit ();
						return;
					}
				}
			}
			info.Context.TryEval (string.Format ("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)NavigateStatus.Unknow, message), out retval, out exception);
			info.Context.Exit ();
		}

		private static string ResolveAssetPath (string relative)
		{
			try {
				string root = Path.GetFullPath (FileSystem.AppDataPath + Path.DirectorySeparatorChar);
				if (!root.EndsWith (Path.DirectorySeparatorChar.ToString ())) {
					root += Path.DirectorySeparatorChar;
				}
				string full = Path.GetFullPath (FileSystem.AppDataPath + relative);
				// A path that escapes the root, for example through "..", gives null, as does any
				// exception.
				return full.StartsWith (root, StringComparison.OrdinalIgnoreCase) ? full : null;
			} catch (Exception) {
				return null;
			}
		}
	}
}
