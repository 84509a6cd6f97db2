/*
 * Exposes downloading to page script: download takes a JSON request from the page and either
 * resumes a known task or creates, stores and starts a new one. Tasks live in a static list shared
 * by all plugin instances and in the DownloadTask table of dm.dat, and the static constructor
 * reloads stored rows as paused tasks. Each task gets the same progress handler: it stops at
 * errors, and it reports and saves only when the whole-number percentage changes. The handler also
 * drops a task from list and table once received bytes equal total. setPause pauses every
 * unfinished task in memory and in the table.
 */
using GaldaVex.Lib;
using LitJson;
using SQLite;
using System;
using Xilium.CefGlue;

namespace GaldaVex.Plugin
{
    public sealed class DownloadPlugin : PluginBase
    {
        static DownloadTaskList TaskList;//下载列表
        static SQLiteConnection conn = null;
        static DownloadPlugin()
        {
            TaskList = new DownloadTaskList();
            conn = new SQLiteConnection(FileSystem.Combine(FileSystem.AppDataPath, "dm.dat"));
            bool ok = false;
            // ok is false when the query itself fails; then the table is neither created nor read,
            // and the list stays empty.
            int count = conn.Scalar<int>("SELECT COUNT(*) FROM sqlite_master where type='table' and name=?", out ok, typeof(DownloadTask).Name);
            if (ok)
            {
                // A table that had to be created has no rows, so loading happens only in the else
                // branch.
                if (count == 0)
                {
                    try
                    {
                        conn.CreateTable<DownloadTask>();
                    }
                    catch
                    { }
                }
                else
                {
                    string path = FileSystem.BooksPath;
                    var items = conn.Query<DownloadTask>("select * from DownloadTask order by starttime");
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            // Each row is cloned before use, and the clone is what the list holds
                            // and the handler updates.
                            DownloadTask task = item.Clone();
                            HttpFile hf = new HttpFile(new TaskInfo()
                            {
                                ID = task.ID,
                                URL = task.URL,
                                FilePath = path,
                                FileName = task.ID + ".ebook"
                            });
                            task.HttpFile = hf;
                            // Reloaded tasks start paused with no transfer running; a later
                            // download call for the same id resumes them.
                            task.IsCanceled = true;
                            TaskList.Add(task);

                            hf.DownloadProgressChanged += (obj, arg) =>
                            {
                                // An error event records only IsError and returns, so sizes, flags
                                // and the row keep their previous values.
                                task.IsError = arg.IsError;
                                if (task.IsError)
                                {
                                    return;
                                }
                                // This is the percentage before the event. Progress is reported
                                // and saved only when it changes, e.g. from 41 to 42, but not from
                                // 41.2% to 41.8%, which both give 41.
                                int per = task.PercentComplete;

                                task.IsCanceled = arg.IsCanceled;
                                task.IsComplete = arg.IsComplete;
                                task.ReceivedBytes = arg.ReceivedBytes;
                                task.TotalBytes = arg.TotalBytes;
                                task.StartTime = arg.StartTime;

                                // Events while paused update memory but are neither reported nor
                                // saved.
                                if (!arg.IsCanceled)
                                {
                                    //除去暂停任务
                                    if (per != task.PercentComplete)
                                    {
                                        task.ReportProgress();
                                        conn.Update(task);
                                    }
                                    // Once the counts match, the task leaves the list and its row
                                    // is deleted, so finished downloads are not reloaded.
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
        }

        public static void setPause()
        {
            foreach (var task in TaskList)
            {
                if (!task.IsComplete)
                {
                    task.IsCanceled = true;
                    task.HttpFile.IsCanceled = true;
                }
            }
            conn.Execute("update DownloadTask set IsCanceled=? where IsComplete=?", true, false);
        }

        [Async(true)]
        public void download(PluginTaskInfo info)
        {
            // An invalid context ends the call with only a console message; the page gets no
            // reply.
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }
            if (info.Context.Enter())
            {
                CefV8Value retval;
                CefV8Exception exception;
                string err = "read data error";
                try
                {
                    JsonData data;
                    // Args is a JSON array whose first element holds JSON text; that text is
                    // parsed again to get the request object.
                    data = JsonMapper.ToObject(info.Args);
                    data = JsonMapper.ToObject(data[0].ToString());

                    // All five keys must be present even though type and intro are not read; if
                    // any is missing, the call ends without a reply or a log entry.
                    if (data.Contains("id") && data.Contains("url") && data.Contains("novelTitle") && data.Contains("type") && data.Contains("intro"))
                    {
                        err = "args ok";
                        string id = data["id"].ToString();
                        string url = data["url"].ToString(); // 下载链接
                        string title = data["novelTitle"].ToString();// 标题
                        // For a known id, the task takes this call's PluginTaskInfo and is resumed
                        // on its existing HttpFile.
                        if (TaskList.Contains(id))
                        {
                            DownloadTask dt = TaskList[id];
                            dt.PluginTaskInfo = info;
                            dt.IsCanceled = false;
                            var result = dt.HttpFile.DownloadFile();
                            // For a DownloadFile result of 2, the task is set to the size of the
                            // file on disk, reported once and dropped from the list and the table.
                            if (result == 2)
                            {
                                dt.ReceivedBytes = dt.TotalBytes = new System.IO.FileInfo(dt.FullName).Length;
                                dt.ReportProgress();

                                TaskList.Remove(dt);
                                conn.Delete<DownloadTask>(dt);
                            }
                            // This runs whatever the result; after a result of 2 the row is
                            // already gone, so no row matches.
                            conn.Execute("update DownloadTask set IsCanceled=? where ID=?", false, id);
                        }
                        else
                        {
                            string path = FileSystem.BooksPath;
                            // Rejects ids whose file name would resolve outside BooksPath, such as
                            // one containing ..; the throw lands in the catch below, with err
                            // naming the reason.
                            if (!IsInsideFolder(path, id + ".ebook"))
                            {
                                err = "invalid id";
                                throw new ArgumentException("invalid id", "id");
                            }
                            HttpFile hf = new HttpFile(new TaskInfo()
                            {
                                ID = id,
                                URL = url,
                                FilePath = path,
                                FileName = id + ".ebook"
                            });
                            DownloadTask task = new DownloadTask(info);

                            task.ID = id;
                            task.Title = title;
                            task.URL = url;
                            task.FilePath = path;
                            task.FileName = id + ".ebook";
                            task.HttpFile = hf;
                            // The row and the list entry exist before the handler is attached and
                            // the transfer starts, so the first event can update or remove them.
                            conn.Insert(task);
                            TaskList.Add(task);
                            hf.DownloadProgressChanged += (obj, arg) =>
                            {
                                task.IsError = arg.IsError;
                                if (task.IsError)
                                {
                                    return;
                                }
                                int per = task.PercentComplete;

                                task.IsCanceled = arg.IsCanceled;
                                task.IsComplete = arg.IsComplete;
                                task.ReceivedBytes = arg.ReceivedBytes;
                                task.TotalBytes = arg.TotalBytes;
                                task.StartTime = arg.StartTime;

                                if (!arg.IsCanceled)
                                {
                                    //除去暂停任务
                                    if (per != task.PercentComplete)
                                    {
                                        task.ReportProgress();
                                        conn.Update(task);
                                    }
                                    if (arg.ReceivedBytes == arg.TotalBytes)
                                    {
                                        TaskList.Remove(task);
                                        conn.Delete<DownloadTask>(task);
                                    }
                                }
                            };
                            int result = hf.DownloadFile();
                            // Non-zero results other than 2 are not acted on here; a result of 2
                            // is handled as for a resumed task.
                            if (result != 0)
                            {
                                if (result == 2)
                                {
                                    task.ReceivedBytes = task.TotalBytes = new System.IO.FileInfo(task.FullName).Length;
                                    task.ReportProgress();

                                    TaskList.Remove(task);
                                    conn.Delete<DownloadTask>(task);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures are only logged to the page console with err, the exception message
                    // and the stack trace; no callback is sent.
                    info.Context.TryEval("console.log('download'," + JSString(err + ", err:" + e.Message + ", StackTrace:\r\n" + e.StackTrace) + ")", out retval, out exception);
                }
                // Exit is reached after success or after a caught exception, keeping it paired
                // with the Enter above.
                info.Context.Exit();
            }
        }
        /// <summary>
        /// Normalises the folder (an empty one means the current directory) and gives it a trailing
        /// separator, so /books does not match /books2/x. It then resolves name against it and
        /// compares prefixes, ignoring case. Example: folder /data/books and name ../x.ebook
        /// resolve to /data/x.ebook, which is outside, so the result is false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string name)
        {
            string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                baseFull += System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, name));
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the largest unit the size reaches, with two decimals: 500 gives "500 bytes", 1536
        /// gives "1.50 KB" and 3221225472 gives "3.00 GB"; negatives give an empty string.
        /// </summary>
        public static string FormatFileSize(long fileSize)
        {
            if (fileSize < 0) return "";
            if (fileSize >= 1024 * 1024 * 1024)
                return String.Format("{0:########0.00} GB", ((Double)fileSize) / (1024 * 1024 * 1024));
            else if (fileSize >= 1048576)
                return String.Format("{0:####0.00} MB", ((Double)fileSize) / 1048576);
            else if (fileSize >= 1024)
                return String.Format("{0:####0.00} KB", ((Double)fileSize) / 1024);
            else
                return String.Format("{0} bytes", fileSize);
        }
    }
}
