/*
 * Describes one download as a table row mapped by the SQLite attributes, while the owning plugin
 * call and HTTP file live only in memory. Byte counts feed a percentage that ReportProgress sends
 * to the page as JSON through the Cordova success callback, keeping that callback open for later
 * reports.
 */
using System;
using System.IO;

namespace GaldaVex.Plugin
{
	using Xilium.CefGlue;
	using LitJson;
	using SQLite;

	public class DownloadTask
	{
		private long _totalBytes = -1;

		/// <summary>
		/// Ignore keeps this and HttpFile out of the table. Without a PluginTaskInfo and context,
		/// ReportProgress does nothing.
		/// </summary>
		[Ignore()]
		public PluginTaskInfo PluginTaskInfo { get; set; }
		[PrimaryKey, Indexed, MaxLength(64)]
		public string ID { get; set; }

		[Ignore()]
		public HttpFile HttpFile { get; set; }

		[MaxLength(150)]
		public string Title { get; set; }
		[MaxLength(255)]
		public string URL { get; set; }
		[MaxLength(70)]
		public string FileName { get; set; }
		[MaxLength(255)]
		public string FilePath { get; set; }

		[Indexed()]
		public bool IsComplete { get; set; }
		public bool IsCanceled { get; set; }
		public bool IsError { get; set; }
		public long TotalBytes
		{
			get
			{
				return _totalBytes;
			}
			set
			{
				// Zero is stored as -1, meaning unknown size, so PercentComplete returns 0 instead
				// of dividing by zero.
				if (value == 0)//宣称不清楚大小
				{
					_totalBytes = -1;
				}
				else
				{
					_totalBytes = value;
				}
			}
		}
		public long ReceivedBytes { get; set; }
		[Indexed()]
		public DateTime StartTime { get; set; }

		public DownloadTask()
			: this(null)
		{
		}

		public DownloadTask(PluginTaskInfo PluginTaskInfo)
		{
			this.PluginTaskInfo = PluginTaskInfo;

			IsCanceled = IsComplete = IsError = false;
			StartTime = DateTime.Now;
		}

		public string FullName
		{
			get { return FilePath + Path.DirectorySeparatorChar + FileName; }
		}

		public int PercentComplete
		{
			get
			{
				if (TotalBytes == -1)
					return 0;
				return (int)((ReceivedBytes * 100) / TotalBytes);
			}
		}

		/// <summary>
		/// Shallow copy: the clone shares PluginTaskInfo and HttpFile with the original.
		/// </summary>
		public DownloadTask Clone()
		{
			return (DownloadTask)MemberwiseClone();
		}

		public void ReportProgress()
		{
			if (PluginTaskInfo != null && PluginTaskInfo.Context != null)
			{
				CefV8Context context = PluginTaskInfo.Context;
				V8Task.Execute(context, (ctx) =>
				{
					// The context has to be valid and entered before TryEval, and exited
					// afterwards. At 25 percent, for example, the message is
					// {"progress":25,"fileSize":...,"currSize":...} with keepCallback true.
					if (ctx.IsValid && ctx.Enter())
					{
						CefV8Value retval;
						CefV8Exception exp;

						JsonWriter jw = new JsonWriter();
						jw.WriteObjectStart();
						jw.Write(PercentComplete, "progress");
						jw.Write(DownloadPlugin.FormatFileSize(TotalBytes), "fileSize");
						jw.Write(DownloadPlugin.FormatFileSize(ReceivedBytes), "currSize");
						jw.WriteObjectEnd();

						ctx.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:true,message:{2}}});", PluginTaskInfo.CallbackID, (int)PluginResult.Status.OK, jw.ToString()), out retval, out exp);
						ctx.Exit();
					}
				});
			}
		}
	}
}
