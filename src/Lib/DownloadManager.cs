/*
 * Keeps a process-wide list of file downloads keyed by ID, and mirrors the tasks into a
 * DownloadTask table in the SQLite file dm.dat under the app data path. The static constructor
 * rebuilds the list from that table in start-time order. It marks each loaded task paused and
 * gives it an HttpFile whose progress events copy state into the task and write the row back. add
 * derives the ID from a SHA-1 of the URL, refuses duplicates and a full list, stores the row and
 * starts the transfer. pause, pauseAll, start and remove change the in-memory task, its HttpFile
 * and the row together, while getList and get turn tasks into JSON strings.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using SQLite;
using Xilium.CefGlue;

namespace GaldaVex.Lib
{
    public static class DownloadManager
    {
        /// <summary>
        /// One download: the persisted columns plus a non-persisted HttpFile that performs the
        /// transfer; TotalBytes uses -1 for an unknown size.
        /// </summary>
        public class DownloadTask
        {
            /// <summary>
            /// Starts at -1 so a new task reports 0 percent until a size is known.
            /// </summary>
            private long _totalBytes = -1;

            [Indexed]
            [PrimaryKey]
            [MaxLength(64)]
            public string ID
            {
                get;
                set;
            }

            [Ignore]
            public HttpFile HttpFile
            {
                get;
                set;
            }

            [MaxLength(150)]
            public string Title
            {
                get;
                set;
            }

            [MaxLength(255)]
            public string URL
            {
                get;
                set;
            }

            [MaxLength(70)]
            public string FileName
            {
                get;
                set;
            }

            [MaxLength(255)]
            public string FilePath
            {
                get;
                set;
            }

            [Indexed]
            public bool IsComplete
            {
                get;
                set;
            }

            public bool IsCanceled
            {
                get;
                set;
            }

            public bool IsError
            {
                get;
                set;
            }

            public long TotalBytes
            {
                get
                {
                    return _totalBytes;
                }
                set
                {
                    // A size of 0 is stored as -1, so the backing field can never hold 0 and
                    // PercentComplete cannot divide by zero.
                    if (value == 0)
                    {
                        _totalBytes = -1;
                        return;
                    }
                    _totalBytes = value;
                }
            }

            public long ReceivedBytes
            {
                get;
                set;
            }

            [Indexed]
            public DateTime StartTime
            {
                get;
                set;
            }

            public string FullName
            {
                get
                {
                    // With FilePath "/books" and FileName "X.ebook" this gives "/books/X.ebook"
                    // where the separator is a slash.
                    return this.FilePath + System.IO.Path.DirectorySeparatorChar + this.FileName;
                }
            }
            public int PercentComplete
            {
                get
                {
                    if (this.TotalBytes == -1)
                        return 0;

                    // Multiplying before dividing keeps integer precision: 512 received of 2048
                    // gives 51200 / 2048 = 25, and 1 of 3 gives 33.
                    return (int)(this.ReceivedBytes * 100 / this.TotalBytes);
                }
            }

            public DownloadTask()
            {
                // A new task starts neither paused, finished nor failed, stamped with the local
                // creation time; add relies on this since it sets none of these itself.
                IsCanceled = IsComplete = IsError = false;
                StartTime = DateTime.Now;
            }
        }

        /// <summary>
        /// A list of tasks that is also a dictionary on ID. Lookups ignore case, so "AB" and "ab"
        /// name the same task, and adding a second task with an existing ID throws.
        /// </summary>
        public class DownloadTaskList : KeyedCollection<string, DownloadTask>
        {
            public DownloadTaskList()
                : base(StringComparer.OrdinalIgnoreCase)
            { }

            protected override string GetKeyForItem(DownloadTask item)
            {
                return item.ID;
            }
        }

        /// <summary>
        /// add checks this cap against the whole list, which still counts finished and paused tasks
        /// until remove takes them out.
        /// </summary>
        public const ushort MAX_TASKS = 5; //同时做多的任务数量

        private static DownloadTaskList TaskList;//下载列表

        private static CefBrowser _browser = null;
        /// <summary>
        /// Connection used by the static constructor, the progress handlers and the methods that
        /// change tasks.
        /// </summary>
        private static SQLiteConnection conn = null;

        static DownloadManager()
        {
            TaskList = new DownloadTaskList();
            conn = new SQLiteConnection(FileSystem.Combine(FileSystem.AppDataPath, "dm.dat"));
            // Asks sqlite_master whether a table named DownloadTask exists; the table is created
            // only when the count comes back as 0, and a failed create is ignored.
            DataTable tables = conn.Query("SELECT COUNT(*) FROM sqlite_master where type='table' and name=?", typeof(DownloadTask).Name);
            if (tables != null && tables.Rows.Count > 0 && (int)tables.Rows[0][0] == 0)
            {
                try
                {
                    conn.CreateTable<DownloadTask>();
                }
                catch (Exception)
                { }
            }
            var list = conn.Query<DownloadTask>("select * from DownloadTask order by starttime");
            if (list != null)
            {
                foreach (var task in list)
                {
                    // The file location comes from the current BooksPath and the ID, not from the
                    // stored FilePath column.
                    string path = FileSystem.BooksPath;
                    // Loaded tasks start paused; nothing calls DownloadFile here, so their
                    // transfers resume only through start.
                    task.IsCanceled = true;
                    HttpFile hf = new HttpFile(new TaskInfo()
                    {
                        ID = task.ID,
                        URL = task.URL,
                        FilePath = path,
                        FileName = task.ID + ".ebook"
                    });
                    hf.DownloadProgressChanged += (obj, arg) =>
                    {
                        // The task itself: its events go on after remove takes it out of TaskList.
                        task.IsCanceled = arg.IsCanceled;
                        task.IsComplete = arg.IsComplete;
                        task.IsError = arg.IsError;
                        task.ReceivedBytes = arg.ReceivedBytes;
                        task.TotalBytes = arg.TotalBytes;
                        task.StartTime = arg.StartTime;
                        // Writes the whole task back by primary key after each event.
                        conn.Update(task);
                    };
                    task.HttpFile = hf;
                    TaskList.Add(task);
                }
            }
        }

        public static void init(CefBrowser browser)
        {
            _browser = browser;
        }

        public static void dispose()
        {
            // Any exception from closing or disposing the shared connection is swallowed.
            try
            {
                conn.Close();
                conn.Dispose();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 添加下载任务
        /// </summary>
        /// <param name="title">标题</param>
        /// <param name="url">下载链接</param>
        /// <returns>任务ID</returns>
        public static string add(string title, string url)
        {
            // Return values: "" for an empty URL, "1" when the task already exists, "2" when
            // MAX_TASKS is reached, and otherwise the new task ID.
            if (string.IsNullOrEmpty(url))
            {
                return "";
            }
            if (url.IndexOf("://", 1, Math.Min(20, url.Length - 1)) == -1)
                url = "http://" + url;

            string id = SHA1(url);

            if (TaskList.Contains(id))
            {
                return "1";
            }
            if (TaskList.Count >= MAX_TASKS)
            {
                return "2";
            }
            string path = FileSystem.BooksPath;
            HttpFile hf = new HttpFile(new TaskInfo()
            {
                ID = id,
                URL = url,
                FilePath = path,
                FileName = id + ".ebook"
            });
            DownloadTask task = new DownloadTask();

            task.ID = id;
            task.Title = title;
            task.URL = url;
            task.FileName = id + ".ebook";
            task.FilePath = path;
            task.HttpFile = hf;
            conn.Insert(task);
            TaskList.Add(task);
            // The handler is attached before DownloadFile, so progress from the very start of the
            // transfer reaches the task and its row.
            hf.DownloadProgressChanged += (obj, arg) =>
            {
                task.IsCanceled = arg.IsCanceled;
                task.IsComplete = arg.IsComplete;
                task.IsError = arg.IsError;
                task.ReceivedBytes = arg.ReceivedBytes;
                task.TotalBytes = arg.TotalBytes;
                task.StartTime = arg.StartTime;
                conn.Update(task);
            };
            hf.DownloadFile();
            return id;
        }

        /// <summary>
        /// 下载列表
        /// </summary>
        /// <returns></returns>
        public static string getList(bool cfg = false)
        {
            // Builds a JSON array with one object per task in list order, e.g.
            // [{"id":"...","title":"A","total":-1,"downloaded":0,"percent":0,"complete":false,"pause":false,"error":false}];
            // cfg adds each url.
            LitJson.JsonWriter writer = new LitJson.JsonWriter();
            writer.WriteArrayStart();

            foreach (var item in TaskList)
            {
                writer.WriteObjectStart();
                writer.Write(item.ID, "id");
                writer.Write(item.Title, "title");
                writer.Write(item.TotalBytes, "total");
                writer.Write(item.ReceivedBytes, "downloaded");
                writer.Write(item.PercentComplete, "percent");
                writer.Write(item.IsComplete, "complete");
                // The "pause" key carries IsCanceled, so a paused task and a cancelled one look
                // the same here.
                writer.Write(item.IsCanceled, "pause");
                writer.Write(item.IsError, "error");
                if (cfg)
                {
                    writer.Write(item.URL, "url");
                }
                writer.WriteObjectEnd();
            }

            writer.WriteArrayEnd();
            return writer.ToString();
        }

        /// <summary>
        /// 暂停指定的任务
        /// </summary>
        /// <param name="id"></param>
        public static bool pause(string id)
        {
            if (!TaskList.Contains(id))
            {
                return false;
            }
            TaskList[id].IsCanceled = true;
            // Sets the flag on the task and on its HttpFile and persists it; the in-memory
            // IsCanceled is what getList and get report as "pause".
            TaskList[id].HttpFile.IsCanceled = true;
            conn.Execute("update DownloadTask set IsCanceled=? where ID=?", true, id);
            return true;
        }

        /// <summary>
        /// 暂停全部任务
        /// </summary>
        public static void pauseAll()
        {
            foreach (var task in TaskList)
            {
                // Finished tasks are left alone; the SQL below uses the same IsComplete filter, so
                // memory and table agree.
                if (!task.IsComplete)
                {
                    task.IsCanceled = true;
                    task.HttpFile.IsCanceled = true;
                }
            }
            conn.Execute("update DownloadTask set IsCanceled=? where IsComplete=?", true, false);
        }

        /// <summary>
        /// 开始下载
        /// </summary>
        /// <param name="id">taskid</param>
        /// <returns>是否存在此任务</returns>
        public static bool start(string id)
        {
            if (!TaskList.Contains(id))
            {
                return false;
            }

            // Clears the pause flag in memory and in the row, and calls DownloadFile again on the
            // same HttpFile object.
            TaskList[id].IsCanceled = false;
            TaskList[id].HttpFile.DownloadFile();
            conn.Execute("update DownloadTask set IsCanceled=? where ID=?", false, id);
            return true;
        }

        /// <summary>
        /// 获得任务
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string get(string id, bool all = false)
        {
            if (!TaskList.Contains(id))
            {
                // An unknown ID gives the text null, which parses as JSON null.
                return "null";
            }
            LitJson.JsonWriter writer = new LitJson.JsonWriter();

            var item = TaskList[id];
            writer.WriteObjectStart();
            writer.Write(item.ID, "id");
            writer.Write(item.Title, "title");
            writer.Write(item.TotalBytes, "total");
            writer.Write(item.ReceivedBytes, "downloaded");
            writer.Write(item.PercentComplete, "percent");
            writer.Write(item.IsComplete, "complete");
            writer.Write(item.IsCanceled, "pause");
            writer.Write(item.IsError, "error");
            if (all)
            {
                writer.Write(item.URL, "url");
            }
            writer.WriteObjectEnd();
            return writer.ToString();
        }

        /// <summary>
        /// 删除任务
        /// </summary>
        public static void remove(string id)
        {
            if (!TaskList.Contains(id))
            {
                return;
            }
            var task = TaskList[id];
            // A finished task has its file deleted, and File.Delete does nothing if the file is
            // already gone; an unfinished task has its transfer cancelled instead.
            if (task.IsComplete)
            {// 将完成的文件删除
                System.IO.File.Delete(task.FullName);
            }
            else
            {//未完成则取消下载
                task.HttpFile.CancelDownload();
            }
            //完成的任务和未完成的任务都移出下载列表
            TaskList.Remove(id);
            // The row is deleted too, so a removed task does not come back when the static
            // constructor next reloads the table.
            conn.Execute("delete from DownloadTask where ID=?", id);
        }

        /// <summary>
        /// 计算SHA1
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string SHA1(string text)
        {
            // Returns the 20-byte SHA-1 of the UTF-8 text as 40 uppercase hex digits: BitConverter
            // gives "AB-CD-..." and the dashes are stripped.
            System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create();
            byte[] buf = System.Text.Encoding.UTF8.GetBytes(text);
            // 进行计算.
            byte[] output = sha.ComputeHash(buf);
            //清除缓存.
            sha.Clear();
            return BitConverter.ToString(output).Replace("-", ""); //返回十六进制字符串，并把-号去除.
        }
    }
}
