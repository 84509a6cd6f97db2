/*
 * Keeps a saved list of e-book download tasks and runs them for script calls from a browser page.
 * The static constructor opens the dm.dat SQLite file. It creates the DownloadTask table on first
 * use, or else reloads the saved rows as paused tasks in TaskList, keyed by ID. download either
 * resumes a known task or inserts a new one. The HttpFile progress event copies sizes onto the
 * task, reports each change of whole percent to the page through ReportProgress, saves the row,
 * and drops the task from list and table once all bytes arrive. setPause marks every incomplete
 * task canceled, in memory and in the table.
 */
using LitJson;
using SQLite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Xilium.CefGlue;

namespace GaldaVex.Plugin
{
    public sealed class Downloads : PluginBase
    {
        /// <summary>
        /// Shared by every instance and keyed by task ID ignoring case; the progress handlers
        /// remove finished tasks from it.
        /// </summary>
        private static DownloadTaskList TaskList;
        /// <summary>
        /// Opened once in the static constructor and used for every insert, update and delete, so
        /// the table rows follow the TaskList entries.
        /// </summary>
        private static SQLiteConnection conn = null;
        public static int Version;

        static Downloads()
        {
            Version = 1;
            TaskList = new DownloadTaskList();
            conn = new SQLiteConnection(Lib.FileSystem.Combine(Lib.FileSystem.AppDataPath, "dm.dat"));
            bool bOk = false;
            // Counts tables named after the DownloadTask type. The rest of the setup runs only
            // when the query reports success through bOk, so a failed query leaves TaskList empty.
            int iCount = conn.Scalar<int>("SELECT COUNT(*) FROM sqlite_master where type='table' and name=?", out bOk, typeof(DownloadTask).Name);
            if (bOk)
            {
                if (iCount == 0)
                {
                    // A zero count means a fresh database, so only the table is created and there
                    // is nothing to restore; any exception while creating it is ignored.
                    try
                    {
                        conn.CreateTable<DownloadTask>();
                    }
                    catch { }
                }
                else
                {
                    string FilePath = Lib.FileSystem.BooksPath;
                    // Rows come back oldest StartTime first, so TaskList keeps that order. The
                    // query builds rows with the parameterless constructor, so PluginTaskInfo is
                    // null and ReportProgress stays silent until download attaches a page
                    // callback.
                    List<DownloadTask> lst = conn.Query<DownloadTask>("select * from DownloadTask order by starttime");
                    foreach (DownloadTask row in lst)
                    {
                        DownloadTask task = row.Clone();
                        // Restored tasks always download to BooksPath under the name ID plus
                        // .ebook, whatever FilePath and FileName were stored.
                        HttpFile httpFile = new HttpFile(new TaskInfo() { ID = task.ID, URL = task.URL, FilePath = FilePath, FileName = task.ID + ".ebook" });
                        task.HttpFile = httpFile;
                        // Restored tasks start paused and run again only when download is called
                        // with the same ID.
                        task.IsCanceled = true;
                        TaskList.Add(task);
                        // An error only sets IsError and leaves the other fields as they were.
                        // Otherwise state and sizes are copied from the event, and while the task
                        // is not canceled a change of whole percent reports to the page and saves
                        // the row. For example, a step from 49 to 50 reports once, while several
                        // events inside 50 report nothing.
                        httpFile.DownloadProgressChanged += (obj, arg) =>
                        {
                            task.IsError = arg.IsError;
                            if (task.IsError) return;
                            int oldv = task.PercentComplete;
                            task.IsCanceled = arg.IsCanceled;
                            task.IsComplete = arg.IsComplete;
                            task.ReceivedBytes = arg.ReceivedBytes;
                            task.TotalBytes = arg.TotalBytes;
                            task.StartTime = arg.StartTime;
                            if (!arg.IsCanceled)
                            {
                                if (oldv != task.PercentComplete)
                                {
                                    task.ReportProgress();
                                    conn.Update(task);
                                }
                                // Equal byte counts mark the end, so the task leaves the list and
                                // its row is deleted and it is not restored on the next start.
                                if (arg.ReceivedBytes == arg.TotalBytes)
                                {
                                    TaskList.Remove(task);
                                    conn.Delete<DownloadTask>(task);
                                }
                            }
                        };
                    }
                }
            }
        }
        /// <summary>
        /// Pauses by setting the cancel flag on both the task and its HttpFile, then writes the
        /// same flag to every incomplete row in one statement.
        /// </summary>
        public static void setPause()
        {
            foreach (var task in TaskList)
            {
                if (!task.IsComplete)
                {
                    task.IsCanceled = task.HttpFile.IsCanceled = true;
                }
            }
            conn.Execute("update DownloadTask set IsCanceled=? where IsComplete=?", true, false);
        }

        /// <summary>
        /// Called from page script. All work runs inside the V8 context, which is entered once and
        /// must be exited on every return path, as each early return below does.
        /// </summary>
        [Async(true)]
        public void download(PluginTaskInfo info)
        {
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }
            if (info.Context.Enter())
            {
                CefV8Value retval; CefV8Exception exception;
                // Tags the console message in the catch: it stays read data error if parsing fails
                // and becomes args ok once the keys are found.
                string eventName = "read data error";
                try
                {
                    // info.Args is a JSON array whose first element is itself a JSON string
                    // holding the task object, so it is parsed twice.
                    JsonData jsondata = JsonMapper.ToObject(info.Args);
                    jsondata = JsonMapper.ToObject(jsondata[0].ToString());
                    // All five keys must be present even though only id, url and novelTitle are
                    // read; otherwise the call does nothing and logs nothing.
                    if (jsondata.Contains("id") && jsondata.Contains("url") && jsondata.Contains("novelTitle") && jsondata.Contains("type") && jsondata.Contains("intro"))
                    {
                        eventName = "args ok";
                        string id = jsondata["id"].ToString();
                        string url = jsondata["url"].ToString();
                        string title = jsondata["novelTitle"].ToString();
                        // A known ID resumes its existing task. The new PluginTaskInfo sends
                        // progress reports to this call's callback, and the row is marked not
                        // canceled.
                        if (TaskList.Contains(id))
                        {
                            var task = TaskList[id];
                            task.PluginTaskInfo = info;
                            task.IsCanceled = false;
                            int retCode = task.HttpFile.DownloadFile();
                            // Return code 2 is handled as in the new-task path below: the file's
                            // length on disk becomes both sizes, so the report shows 100 and the
                            // task is dropped.
                            if (retCode == 2)
                            {
                                task.ReceivedBytes = task.TotalBytes = new FileInfo(task.FullName).Length;
                                task.ReportProgress();
                                TaskList.Remove(task);
                                conn.Delete<DownloadTask>(task);
                            }
                            conn.Execute("update DownloadTask set IsCanceled=? where ID=?", false, id);
                            info.Context.Exit();
                            return;
                        }
                        string FilePath = Lib.FileSystem.BooksPath;
                        // The ID becomes part of a file name, so an ID such as ..\x that resolves
                        // outside BooksPath ends the call without creating a task.
                        if (!IsInsideFolder(FilePath, id + ".ebook"))
                        {
                            info.Context.Exit();
                            return;
                        }
                        HttpFile httpFile = new HttpFile(new TaskInfo() { ID = id, URL = url, FilePath = FilePath, FileName = id + ".ebook" });
                        DownloadTask task1 = new DownloadTask(info) { ID = id, Title = title, URL = url, FilePath = FilePath, FileName = id + ".ebook", HttpFile = httpFile };
                        // The row is inserted before the list entry; an ID already in the list
                        // never reaches here because it took the resume branch.
                        conn.Insert(task1);
                        TaskList.Add(task1);
                        // Same handler as for restored tasks, attached before DownloadFile starts
                        // so its events reach task1.
                        httpFile.DownloadProgressChanged += (obj, arg) =>
                        {
                            task1.IsError = arg.IsError;
                            if (task1.IsError) return;
                            int oldv = task1.PercentComplete;
                            task1.IsCanceled = arg.IsCanceled;
                            task1.IsComplete = arg.IsComplete;
                            task1.ReceivedBytes = arg.ReceivedBytes;
                            task1.TotalBytes = arg.TotalBytes;
                            task1.StartTime = arg.StartTime;
                            if (!arg.IsCanceled)
                            {
                                if (oldv != task1.PercentComplete)
                                {
                                    task1.ReportProgress();
                                    conn.Update(task1);
                                }
                                if (arg.ReceivedBytes == arg.TotalBytes)
                                {
                                    TaskList.Remove(task1);
                                    conn.Delete<DownloadTask>(task1);
                                }
                            }
                        };
                        int retCode1 = httpFile.DownloadFile();
                        if (retCode1 == 2)// file already exists
                        {
                            task1.ReceivedBytes = task1.TotalBytes = new FileInfo(task1.FullName).Length;
                            task1.ReportProgress();
                            TaskList.Remove(task1);
                            conn.Delete<DownloadTask>(task1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Sends the error to the page console with message and stack trace, after
                    // passing the text through JSString before it goes into the script.
                    info.Context.TryEval("console.log('download'," + JSString(eventName + ", err:" + ex.Message + ", StackTrace:\r\n" + ex.StackTrace, "\"") + ")", out retval, out exception);
                }
                info.Context.Exit();
            }
        }
        /// <summary>
        /// Resolves both the folder and the combined path to absolute form and checks that the
        /// second starts with the first plus one separator. The added separator makes C:\Books2\a
        /// fail for C:\Books. A null or empty folder means the current directory, and case is
        /// ignored.
        /// </summary>
        private static bool IsInsideFolder(string folder, string fileName)
        {
            string baseDir = string.IsNullOrEmpty(folder) ? "." : folder;
            string baseFull = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir, fileName));
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Picks the largest unit the size reaches, in steps of 1024 with two decimals: 1536 gives
        /// 1.50 KB and 1023 gives 1023 bytes. A negative value, such as the -1 TotalBytes of an
        /// unknown size, gives an empty string.
        /// </summary>
        public static string FormatFileSize(long fileSize)
        {
            if (fileSize < 0)
            {
                return "";
            }
            else if (fileSize >= 1024 * 1024 * 1024)
            {
                return string.Format("{0:########0.00} GB", ((Double)fileSize) / (1024 * 1024 * 1024));
            }
            else if (fileSize >= 1024 * 1024)
            {
                return string.Format("{0:####0.00} MB", ((Double)fileSize) / (1024 * 1024));
            }
            else if (fileSize >= 1024)
            {
                return string.Format("{0:####0.00} KB", ((Double)fileSize) / 1024);
            }
            else
            {
                return string.Format("{0} bytes", fileSize);
            }
        }
        /// <summary>
        /// One download, stored as a SQLite row; members marked Ignore exist only in memory and are
        /// lost on restore.
        /// </summary>
        public class DownloadTask
        {
            [Ignore]
            public PluginTaskInfo PluginTaskInfo { get; set; }
            [Indexed, PrimaryKey, MaxLength(64)]
            public string ID { get; set; }
            [Ignore]
            public HttpFile HttpFile { get; set; }
            [MaxLength(150)]
            public string Title { get; set; }
            [MaxLength(255)]
            public string URL { get; set; }
            [MaxLength(70)]
            public string FileName { get; set; }
            [MaxLength(255)]
            public string FilePath { get; set; }
            [Indexed]
            public bool IsComplete { get; set; }
            public bool IsCanceled { get; set; }
            public bool IsError { get; set; }
            long _totalBytes = -1;
            public long TotalBytes
            {
                get { return _totalBytes; }
                set
                {
                    // Zero and -1 both mean unknown total; storing 0 as -1 keeps PercentComplete
                    // from dividing by zero.
                    if (value == 0) _totalBytes = -1;
                    else _totalBytes = value;
                }
            }
            public long ReceivedBytes { get; set; }
            [Indexed]
            public DateTime StartTime { get; set; }
            public string FullName
            {
                get
                {
                    return string.Concat(FilePath, Path.DirectorySeparatorChar, FileName);
                }
            }

            /// <summary>
            /// Whole percent, truncated: 999 of 1000 bytes gives 99, and an unknown total gives 0.
            /// The multiplication is done in long before the division.
            /// </summary>
            public int PercentComplete
            {
                get
                {
                    if (TotalBytes == -1) return 0;
                    return (int)(ReceivedBytes * 100 / TotalBytes);
                }
            }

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

            public DownloadTask Clone()
            {
                return (DownloadTask)this.MemberwiseClone();
            }
            /// <summary>
            /// Posts the work to the context through V8Task.Execute, which checks and enters the
            /// context again there. It sends percent plus both sizes formatted by FormatFileSize.
            /// keepCallback true keeps the Cordova callback registered, so later reports reach the
            /// same script function.
            /// </summary>
            public void ReportProgress()
            {
                if (this.PluginTaskInfo != null && this.PluginTaskInfo.Context != null)
                {
                    var context = this.PluginTaskInfo.Context;
                    V8Task.Execute(context, (ctx) =>
                    {
                        if (ctx.IsValid && ctx.Enter())
                        {
                            CefV8Value retval; CefV8Exception exception;
                            JsonWriter writer = new JsonWriter();
                            writer.WriteObjectStart();
                            {
                                writer.Write(this.PercentComplete, "progress");
                                writer.Write(DownloadPlugin.FormatFileSize(this.TotalBytes), "fileSize");
                                writer.Write(DownloadPlugin.FormatFileSize(this.ReceivedBytes), "currSize");
                            }
                            writer.WriteObjectEnd();
                            ctx.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:true,message:{2}}});", this.PluginTaskInfo.CallbackID, (int)PluginResult.Status.OK, writer.ToString()), out retval, out exception);
                            ctx.Exit();
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Keys are task IDs compared ignoring case, so Contains and the indexer treat AB and ab as
        /// one task.
        /// </summary>
        public class DownloadTaskList : KeyedCollection<string, DownloadTask>
        {
            public DownloadTaskList() : base(StringComparer.OrdinalIgnoreCase) { }
            protected override string GetKeyForItem(DownloadTask item)
            {
                return item.ID;
            }
        }
    }
}
