/*
 * Keeps a queue of file downloads in a SQLite file and shows each one as a row in a WinForms list.
 * When the class is first used, its static constructor loads the stored rows into TaskList. New
 * parses the task's JSON, chooses a free .zip name, inserts the row and then either takes one of
 * MAX_TASKS slots in DownloadsPool or waits. PrivateStart streams into "<path>.tmp", resuming by
 * HTTP range, and renames the file when done. Every task's StateChange handler frees its slot on
 * Complete, Pause or Error and starts the next waiting task. The user control subscribes to the
 * task's events in bind, moves each call onto the UI thread and turns the state into labels and
 * buttons in ChangeStateUI.
 */
using GaldaVex.Lib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace GaldaVex
{
    public partial class MaterialDownloadItem : UserControl
    {
        /// <summary>
        /// One download task. Its events are raised on worker or timer threads (from New, Start,
        /// Remove and the progress timer), never on the UI thread, so subscribers must marshal, as
        /// bind does. The static members below are shared by every task.
        /// </summary>
        public class MaterialDownloads : IDisposable
        {
            /// <summary>
            /// Only NewTask sets this. New parses its own json argument and does not read this
            /// field.
            /// </summary>
            public string json;
            /// <summary>
            /// The persisted row. It stays null until New parses the JSON or the static loader
            /// assigns a stored row.
            /// </summary>
            public Material material;

            /// <summary>
            /// Created anew by each PrivateStart run that reaches Downloading. It is disposed on
            /// pause, at the end of the stream, or in the catch block.
            /// </summary>
            private System.Threading.Timer timer;
            /// <summary>
            /// Receive count at the previous timer tick. The difference is the byte count reported
            /// per second: receive 5000 against lastReceive 3000 reports 2000.
            /// </summary>
            private long lastReceive = 0;

            /// <summary>
            /// The handlers run synchronously on whichever thread raises them. StateChange also
            /// triggers the pool handler registered in the constructor.
            /// </summary>
            public event Action<DownloadState, string> PrepareComplete;
            public event Action<DownloadState> CheckSpaceComplete;
            public event Action<DownloadState> Completed;
            public event Action<DownloadState> StateChange;
            public event Action<int, long, long, Material> ProgressChange;
            public event Action<bool> Removed;
            public event Action<string, DownloadState> Error;
            public event Action<long> FileSizeGot;

            private DownloadState state = DownloadState.UnInitialized;

            /// <summary>
            /// Records the old value in LastState and raises StateChange only on a real change, so
            /// setting the same state twice notifies once.
            /// </summary>
            public DownloadState State
            {
                get { return state; }
                set
                {
                    if (state != value)
                    {
                        // Saved before the overwrite, so after a move from GetSize to Error,
                        // LastState is GetSize. The Error event and PrivateStart's retry check
                        // both rely on this.
                        LastState = state;
                        state = value;
                        if (StateChange != null)
                        {
                            // Runs before the setter returns. For Complete, Pause or Error, the
                            // constructor's handler may already start another task on this thread.
                            StateChange(State);
                        }
                    }
                }
            }

            private DownloadState _last_state = DownloadState.UnInitialized;

            public DownloadState LastState
            {
                get { return _last_state; }
                protected set { _last_state = value; }
            }

            /// <summary>
            /// Set by Pause and checked after each chunk in the read loop. Start clears it before a
            /// new run.
            /// </summary>
            private bool pause = false;
            /// <summary>
            /// Signaled at first. PrivateStart resets it at the start of a run and sets it on each
            /// way out of the transfer. Remove waits on it so it never deletes the row or file
            /// while the writer is open.
            /// </summary>
            private ManualResetEvent allDone = new ManualResetEvent(true);

            /// <summary>
            /// Runs once, before the class is first used. It opens mdm.dat in the app data folder,
            /// then either creates the Material table or loads every stored row into TaskList.
            /// </summary>
            static MaterialDownloads()
            {
                conn = new SQLite.SQLiteConnection(GaldaVex.Lib.FileSystem.Combine(GaldaVex.Lib.FileSystem.AppDataPath, "mdm.dat"));
                bool exist = false;
                // As used here, exist gates all further work: when it is false, the table is
                // neither created nor loaded.
                int table_count = conn.Scalar<int>("SELECT COUNT(*) FROM sqlite_master where type='table' and name=?", out exist, typeof(Material).Name);
                if (exist)
                {
                    if (table_count == 0)
                    {
                        try
                        {
                            // A failed creation is ignored, and the class goes on with an empty
                            // TaskList.
                            conn.CreateTable<Material>();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        // Ordering by starttime keeps TaskList in creation order. next() walks it
                        // in that order, so the oldest waiting task is started first.
                        List<Material> ms = conn.Query<Material>("select * from Material order by starttime");
                        foreach (var m in ms)
                        {
                            // The constructor registers the pool handlers, so the State
                            // assignments below raise StateChange. For Complete and Pause, that
                            // handler calls start(next()) over the tasks already in TaskList.
                            var item = new MaterialDownloads();
                            item.material = m;
                            // A stored row maps to Complete if it is completed, else to Pause if
                            // it is paused. Every other row becomes Wait, including one whose
                            // download was cut off without a pause.
                            if (m.completed)
                            {
                                item.State = DownloadState.Complete;
                            }
                            else if (m.paused)
                            {
                                item.State = DownloadState.Pause;
                            }
                            else
                            {
                                item.State = DownloadState.Wait;
                            }
                            TaskList.Add(item);
                        }
                    }
                }
            }

            /// <summary>
            /// Every task gets two handlers. One frees the pool slot and starts a successor when
            /// the task stops running. The other removes the task from both lists after a
            /// successful Remove.
            /// </summary>
            public MaterialDownloads()
            {
                StateChange += (_state) =>
                {
                    // Only these three states end a run. Wait, Downloading and the preparation
                    // states keep the task where it is.
                    if (_state == DownloadState.Complete || _state == DownloadState.Pause || _state == DownloadState.Error)
                    {
                        lock (DownloadsPool)
                        {
                            DownloadsPool.Remove(this);
                        }
                        // next() returns the first waiting task that is not pooled. When there is
                        // none, start ignores the null.
                        start(next());
                    }
                };
                Removed += (ok) =>
                {
                    // After a failed removal (ok false) the task stays listed and keeps its slot.
                    if (ok)
                    {
                        lock (TaskList)
                        {
                            TaskList.Remove(this);
                        }
                        // A task holds a slot only while it is in DownloadsPool, so a successor is
                        // started only when this task held one.
                        if (DownloadsPool.Contains(this))
                        {
                            lock (DownloadsPool)
                            {
                                DownloadsPool.Remove(this);
                            }
                            start(next());
                        }
                    }
                };
            }

            /// <summary>
            /// 添加下载任务
            /// </summary>
            /// <param name="json"></param>
            /// <param name="path"></param>
            public void New(string json, string path)
            {
                // All work runs on a new thread, so the UI caller returns at once and every event
                // of this setup comes from that thread.
                var t = new Thread(() =>
                {
                    string errmsg = null;
                    try
                    {
                        // Prepare is set first so the bound control shows its preparing layout. A
                        // JSON mapping failure then turns it into Error.
                        State = DownloadState.Prepare;
                        material = LitJson.JsonMapper.ToObject<Material>(json);
                    }
                    catch (Exception)
                    {
                        State = DownloadState.Error;
                        errmsg = "获取下载地址出错，请稍候重试！";
                    }
                    // Raised on both outcomes. errmsg is null on success and carries the user
                    // message on failure.
                    if (PrepareComplete != null)
                    {
                        PrepareComplete(State, errmsg);
                    }
                    // After a parse failure nothing is inserted or listed, and the control
                    // disposes itself in its PrepareComplete handler.
                    if (State == DownloadState.Error)
                    {
                        return;
                    }

                    string ext = ".zip";
                    // The target is "<folder>\<title>-res.zip". If that name is taken, the first
                    // free number is appended: with "a-res.zip" and "a-res(1).zip" present, the
                    // result is "a-res(2).zip". A name whose .tmp is there, or that a listed task
                    // writes, is taken as well.
                    material.path = path + Path.DirectorySeparatorChar + ToFileName(material.title) + "-res";
                    if (Taken(material.path + ext))
                    {
                        int i = 1;
                        // The counter goes before the extension. The numbered branch therefore
                        // builds the full name with ext once, and the other branch appends ext
                        // itself.
                        while (Taken(string.Format("{0}({1}){2}", material.path, i, ext)))
                        {
                            i++;
                        }
                        material.path = string.Format("{0}({1}){2}", material.path, i, ext);
                    }
                    else
                    {
                        material.path = material.path + ext;
                    }

                    // WriteDB is set before the insert, so a failure leaves LastState as WriteDB.
                    // PrivateStart tests for exactly that to retry the insert on Start.
                    State = DownloadState.WriteDB;
                    // The insert runs in a transaction and a failure rolls it back, so no partial
                    // row stays behind.
                    conn.BeginTransaction();
                    try
                    {
                        conn.Insert(material);
                        conn.Commit();
                    }
                    catch
                    {
                        conn.Rollback();
                        State = DownloadState.Error;
                        if (Error != null)
                        {
                            Error("写入数据失败！", LastState);
                        }
                        return;
                    }

                    // The task joins TaskList only after its row is stored, which keeps the list
                    // and the table in step.
                    lock (TaskList)
                    {
                        TaskList.Add(this);
                    }
                    // The slot is claimed under the lock, but PrivateStart runs outside it so the
                    // long download never blocks other threads on DownloadsPool.
                    bool pooled = false;
                    lock (DownloadsPool)
                    {
                        // With MAX_TASKS at 1, a new task added while another downloads goes to
                        // Wait until that one stops.
                        if (DownloadsPool.Count < MAX_TASKS)
                        {
                            DownloadsPool.Add(this);
                            pooled = true;
                        }
                    }
                    if (pooled)
                    {
                        PrivateStart();
                    }
                    else
                    {
                        // A waiting task is started by next() when a slot frees, or by the user
                        // through Start.
                        State = DownloadState.Wait;
                    }
                });
                t.Start();
            }

            /// <summary>
            /// A name is taken by a file, by its .tmp, or by a listed task that writes it.
            /// </summary>
            private static bool Taken(string file)
            {
                // Locked because tasks are added and removed from several threads. The path match
                // is an exact string comparison.
                lock (TaskList)
                {
                    return File.Exists(file) || File.Exists(file + ".tmp") || TaskList.Exists(m => m.material.path == file);
                }
            }

            /// <summary>
            /// Replaces each character that is not allowed in a file name with '_'. For example,
            /// "a/b" becomes "a_b". A null or empty name is returned unchanged.
            /// </summary>
            private static string ToFileName(string name)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return name;
                }
                char[] invalid = Path.GetInvalidFileNameChars();
                char[] chars = name.ToCharArray();
                for (int i = 0; i < chars.Length; i++)
                {
                    if (Array.IndexOf(invalid, chars[i]) >= 0)
                    {
                        chars[i] = '_';
                    }
                }
                return new string(chars);
            }

            /// <summary>
            /// Runs on the thread of New or Start while the task holds a pool slot. It goes through
            /// the DB retry, opening the .tmp, the request, size recording, the space check,
            /// streaming, renaming and marking the task complete.
            /// </summary>
            private void PrivateStart()
            {
                // Retry of an insert that failed in New. Only in that case is the row written
                // here, and the task then joins TaskList as New would have.
                if (State == DownloadState.Error && LastState == DownloadState.WriteDB)
                {
                    State = DownloadState.WriteDB;
                    conn.BeginTransaction();
                    try
                    {
                        conn.Insert(material);
                        conn.Commit();
                    }
                    catch
                    {
                        conn.Rollback();
                        State = DownloadState.Error;
                        if (Error != null)
                        {
                            Error("写入数据失败！", LastState);
                        }
                        return;
                    }
                    lock (TaskList)
                    {
                        TaskList.Add(this);
                    }
                }
                // Marks a run in progress. Until a Set below, Remove's WaitOne blocks.
                allDone.Reset();

                // Partial data lives beside the final path with ".tmp" appended. Remove deletes
                // this name for an unfinished task.
                var tmpfile = material.path + ".tmp";
                // A task already marked completed skips the whole transfer.
                if (!material.completed)
                {
                    FileStream writer;
                    if (File.Exists(tmpfile))
                    {
                        // OpenWrite starts at position 0, so the Seek from Current by the file
                        // length moves to the end. With 4096 bytes on disk, receive is 4096 and
                        // the request asks for bytes from 4096 on.
                        writer = File.OpenWrite(tmpfile);
                        material.receive = writer.Length;
                        writer.Seek(material.receive, SeekOrigin.Current);
                    }
                    else
                    {
                        // FileMode.Create makes a new file, or empties an existing one, and the
                        // count starts at zero.
                        writer = new FileStream(tmpfile, FileMode.Create);
                        material.receive = 0;
                    }

                    HttpWebResponse res = null;
                    try
                    {
                        State = DownloadState.GetSize;
                        var request = (HttpWebRequest)WebRequest.Create(material.url);
                        // A Range header is sent only when data is already saved, so a fresh
                        // download asks for the whole file.
                        if (material.receive > 0)
                            request.AddRange(material.receive);

                        res = (HttpWebResponse)request.GetResponse();
                        // A server that ignores the range sends the whole file, which then
                        // replaces what was saved.
                        if (material.receive > 0 && res.StatusCode != HttpStatusCode.PartialContent)
                        {
                            writer.SetLength(0);
                            material.receive = 0;
                        }

                        // For a 206 reply, ContentLength is the remaining part: 10000 left plus
                        // 4096 on disk gives 14096. Without a length header, ContentLength is -1.
                        long total = res.ContentLength + material.receive;
                        // The size is recorded only the first time it is learned. FileSizeGot lets
                        // the control show it in the title, and the row is updated to match.
                        if (material.size <= 0)
                        {
                            material.size = total;
                            if (FileSizeGot != null)
                            {
                                FileSizeGot(material.size);
                            }
                            conn.Execute("update Material set size=? where id=?", material.size, material.id);
                        }

                        State = DownloadState.CheckSpace;
                        // The drive's free space is compared with the bytes still to come, not
                        // with the total size.
                        long free = new DriveInfo(material.path).AvailableFreeSpace;
                        if (free < res.ContentLength)
                        {
                            State = DownloadState.Error;
                        }

                        // Raised with either CheckSpace or Error, before the Error event for a
                        // full disk.
                        if (CheckSpaceComplete != null)
                        {
                            CheckSpaceComplete(State);
                        }

                        if (State == DownloadState.Error)
                        {
                            if (Error != null)
                            {
                                Error("空间不足，请清理磁盘后重试！", LastState);
                            }
                            // On this path the timer has not been created yet, so only the writer
                            // and the response are closed.
                            writer.Close();
                            res.Close();
                            allDone.Set();
                            return;
                        }

                        // Cleared in memory and in the row before bytes flow. A stopped process
                        // then reloads this task as Wait rather than Pause.
                        material.paused = false;
                        conn.Execute("update Material set paused=? where id=?", false, material.id);

                        State = DownloadState.Downloading;

                        var reader = res.GetResponseStream();

                        // Reading 1024 bytes at a time means a pause takes effect within one
                        // chunk.
                        byte[] bytes = new byte[1024];
                        int bytesRead = 0;
                        int percent = 0;

                        lastReceive = 0;
                        // With due time 0 and period 1000, the first tick comes at once and the
                        // rest once a second, on a thread-pool thread.
                        timer = new System.Threading.Timer((obj) =>
                        {
                            long receive = material.receive - lastReceive;
                            lastReceive = material.receive;
                            if (ProgressChange != null)
                            {
                                ProgressChange(material.PercentComplete, receive, material.size, material);
                            }
                            // The row's receive is updated only when the whole percent changes. A
                            // resume takes its offset from the .tmp length, not from this stored
                            // value.
                            if (percent != material.PercentComplete)
                            {
                                percent = material.PercentComplete;
                                conn.Execute("update Material set receive=? where id=?", material.receive, material.id);
                            }
                        }, null, 0, 1000);
                        // Read returns 0 at the end of the stream, which ends the loop normally.
                        while ((bytesRead = reader.Read(bytes, 0, 1024)) > 0)
                        {
                            writer.Write(bytes, 0, bytesRead);
                            material.receive = material.receive + bytesRead;
                            // The chunk just read is written and counted before the flag is
                            // checked, so nothing received is lost.
                            if (pause)
                            {
                                timer.Dispose();
                                writer.Close();
                                reader.Close();
                                res.Close();
                                // Storing paused=true makes the static loader restore this task as
                                // Pause next time.
                                conn.Execute("update Material set paused=?,receive=? where id=?", true, material.receive, material.id);
                                material.paused = true;
                                // Pause raises StateChange, and the constructor's handler frees
                                // the slot and starts the next waiting task.
                                State = DownloadState.Pause;
                                allDone.Set();
                                return;
                            }
                        }
                        // The stream ended normally. Everything is closed before the rename so the
                        // .tmp is no longer open.
                        timer.Dispose();
                        writer.Close();
                        reader.Close();
                        res.Close();
                    }
                    catch
                    {
                        // Any exception during the request or transfer ends in Error, with the
                        // response closed. LastState then holds the step that was reached:
                        // GetSize, CheckSpace or Downloading. The finally block sleeps 300 ms on
                        // every way out.
                        if (timer != null)
                        {
                            timer.Dispose();
                        }
                        if (res != null)
                        {
                            res.Close();
                        }
                        writer.Close();
                        State = DownloadState.Error;
                        if (Error != null)
                        {
                            Error("下载失败，请检测网络连接！", LastState);
                        }
                        allDone.Set();
                        return;
                    }
                    finally
                    {
                        Thread.Sleep(300);
                    }
                }

                // Signaled before the rename, so a waiting Remove may go ahead while the move is
                // still in progress.
                allDone.Set();

                if (State != DownloadState.Error || State != DownloadState.Pause)
                {
                    try
                    {
                        // A failed rename (the final name taken meanwhile) ends in Error with the
                        // .tmp kept, so completion is recorded only for a file that is there. The
                        // loop polls every 200 ms until the final file exists.
                        File.Move(tmpfile, material.path);
                        do
                        {
                            Thread.Sleep(200);
                        } while (!File.Exists(material.path));
                    }
                    catch (Exception)
                    {
                        State = DownloadState.Error;
                        if (Error != null)
                        {
                            Error("保存文件失败！", LastState);
                        }
                        return;
                    }
                    // Completion is written to the row first and then to memory. Setting Complete
                    // then frees the slot and raises Completed.
                    conn.Execute("update Material set completed=? where id=?", true, material.id);
                    material.completed = true;

                    State = DownloadState.Complete;
                    if (Completed != null)
                    {
                        Completed(State);
                    }
                }
            }

            /// <summary>
            /// The flag is cleared on the calling thread before the worker starts. The worker
            /// claims a slot or leaves the task in Wait. After a failed insert in New, the run that
            /// follows retries that insert.
            /// </summary>
            public void Start()
            {
                pause = false;
                var t = new Thread(() =>
                {
                    bool pooled = false;
                    lock (DownloadsPool)
                    {
                        if (DownloadsPool.Count < MAX_TASKS)
                        {
                            DownloadsPool.Add(this);
                            pooled = true;
                        }
                    }
                    if (pooled)
                    {
                        PrivateStart();
                    }
                    else
                    {
                        State = DownloadState.Wait;
                    }
                });
                t.Start();
            }

            /// <summary>
            /// A waiting task has no transfer, so it moves straight to Pause. Otherwise only the
            /// flag is set, and it takes effect once the read loop reaches its check.
            /// </summary>
            public void Pause()
            {
                if (State == DownloadState.Wait)
                {
                    State = DownloadState.Pause;
                }
                else
                {
                    pause = true;
                }
            }

            /// <summary>
            /// Pauses an unfinished task, then works on its own thread so the UI stays responsive.
            /// deletefile selects the final file for a completed task and the .tmp for any other.
            /// </summary>
            public void Remove(bool deletefile)
            {
                if (State != DownloadState.Complete)
                {
                    Pause();
                }
                var t = new Thread(() =>
                {
                    // Returns at once when no run is in progress, because the event starts
                    // signaled and every exit from the transfer sets it again.
                    allDone.WaitOne();

                    bool ok = false;
                    // The loop runs at most three times, 300 ms apart. If the first two tries
                    // throw and the third succeeds, ok is true after about 900 ms.
                    int count = 3;
                    do
                    {
                        count--;
                        Thread.Sleep(300);
                        try
                        {
                            // A task whose material is null never sets ok, so it ends with
                            // Removed(false) after three tries.
                            if (material != null)
                            {
                                conn.Execute("delete from Material where id=?", material.id);
                                if (deletefile)
                                {
                                    string path = material.path;
                                    if (!material.completed)
                                    {
                                        path = path + ".tmp";
                                    }
                                    if (File.Exists(path))
                                    {
                                        File.Delete(path);
                                    }
                                }
                                TaskList.Remove(this);
                                ok = true;
                            }
                        }
                        catch
                        {
                        }
                    } while (!ok && count > 0);
                    // The constructor's handler and the bound control both react to this result.
                    if (Removed != null)
                    {
                        Removed(ok);
                    }
                });
                t.Start();
            }

            /// <summary>
            /// Releases only the wait handle. The control calls this after a successful removal.
            /// </summary>
            public void Dispose()
            {
                allDone.Close();
                allDone.Dispose();
            }

            #region [static]
            /// <summary>
            /// Pool capacity, and the number of downloads allowed to run at once.
            /// </summary>
            private static ushort MAX_TASKS = 1;
            /// <summary>
            /// Tasks that hold a slot, which means they are in, or about to enter, PrivateStart.
            /// </summary>
            static List<MaterialDownloads> DownloadsPool = new List<MaterialDownloads>(MAX_TASKS);
            /// <summary>
            /// One connection, opened in the static constructor, shared by every task and thread.
            /// </summary>
            static SQLite.SQLiteConnection conn = null;
            /// <summary>
            /// Every known task: stored rows in load order, then new tasks as New adds them.
            /// </summary>
            static List<MaterialDownloads> TaskList = new List<MaterialDownloads>();//所有任务
            
            /// <summary>
            /// Returns the live list itself, which other threads may change while a caller walks
            /// it.
            /// </summary>
            public static List<MaterialDownloads> List
            {
                get { return TaskList; }
            }

            /// <summary>
            /// Fills free slots with waiting tasks. It makes at most MAX_TASKS calls, which with
            /// the current value is one.
            /// </summary>
            public static void autostart()
            {
                for (int i = 0; i < MAX_TASKS && DownloadsPool.Count < MAX_TASKS; i++)
                {
                    start(next());
                }
            }

            /// <summary>
            /// Lets callers pass next()'s result directly, since a null means no task is waiting.
            /// </summary>
            private static void start(MaterialDownloads item)
            {
                if (item == null)
                {
                    return;
                }
                item.Start();
            }

            /// <summary>
            /// Picks the first Wait task in list order that is not already pooled, which gives
            /// first-in, first-out among waiting tasks.
            /// </summary>
            private static MaterialDownloads next()
            {
                foreach (var item in TaskList)
                {
                    if (item.state == DownloadState.Wait && !DownloadsPool.Contains(item))
                    {
                        return item;
                    }
                }
                return null;
            }
            #endregion
        }

        #region [class Material]
        /// <summary>
        /// One download record. It is the target of the JSON mapping and also a row of the Material
        /// table through the SQLite attributes.
        /// </summary>
        public class Material
        {
            /// <summary>
            /// The table key, drawn at random in the constructor.
            /// </summary>
            [SQLite.PrimaryKey, SQLite.Indexed]
            public long id
            {
                get;
                set;
            }

            public string title
            {
                get;
                set;
            }

            public string url
            {
                get;
                set;
            }

            /// <summary>
            /// The final file name with ".zip". The partial file is this path plus ".tmp".
            /// </summary>
            public string path
            {
                get;
                set;
            }

            [SQLite.Indexed]
            public DateTime starttime
            {
                get;
                set;
            }

            public bool completed
            {
                get;
                set;
            }

            public bool paused
            {
                get;
                set;
            }

            /// <summary>
            /// Total bytes. Zero means not yet known, and it is filled in at the GetSize step.
            /// </summary>
            public long size
            {
                get;
                set;
            }

            /// <summary>
            /// Bytes saved so far. The download loop updates it and the timer reads it.
            /// </summary>
            public long receive
            {
                get;
                set;
            }

            public Material()
            {
                starttime = DateTime.Now;
                completed = false;
                paused = false;
                // Takes the first 8 bytes of a new GUID, which gives a random 64-bit key. Ids
                // carry no order, so ordering uses starttime.
                id = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
            }

            /// <summary>
            /// A whole percent, truncated toward zero. With receive 512 and size 2048 it gives 25.
            /// With a size of zero it gives 0 rather than dividing.
            /// </summary>
            public int PercentComplete
            {
                get
                {
                    if (size == 0)
                    {
                        return 0;
                    }
                    return (int)(receive * 100 / size);
                }
            }
        }
        #endregion

        #region [DownloadState]
        /// <summary>
        /// The values start at -1 and then count up in declaration order, so Prepare is 0 and
        /// GetSize is 9.
        /// </summary>
        public enum DownloadState
        {
            UnInitialized = -1,
            Prepare,            //正在准备
            CheckSpace,         //检查空间
            WriteDB,            //写入数据库
            Wait,               //等待
            Downloading,        //下载中
            Pause,              //暂停
            UnZip,              //解压
            Complete,           //完成
            Error,              //失败
            GetSize,            //获取文件大小
        }
        #endregion

        /// <summary>
        /// Returns a control whose Prepare state has already been applied. Having no handle yet, it
        /// runs ChangeStateUI at once, which hides the progress bar and buttons.
        /// </summary>
        public static MaterialDownloadItem create()
        {
            return new MaterialDownloadItem()
            {
                State = DownloadState.Prepare
            };
        }

        /// <summary>
        /// The control's own copy of the task state. A disposed control only stores the value.
        /// Otherwise a change queues ChangeStateUI when a handle exists, or runs it directly before
        /// the handle is created.
        /// </summary>
        private DownloadState State
        {
            get { return state; }
            set
            {
                if (IsDisposed)
                {
                    state = value;
                    return;
                }
                if (state != value)
                {
                    state = value;
                    if (IsHandleCreated)
                    {
                        this.BeginInvoke(new Action(ChangeStateUI));
                    }
                    else
                    {
                        ChangeStateUI();
                    }
                }
            }
        }

        private DownloadState state = DownloadState.UnInitialized;

        /// <summary>
        /// Selectable lets the row take focus and EnableNotifyMessage routes messages to
        /// OnNotifyMessage. The label hooks strip line breaks from any text set later.
        /// </summary>
        public MaterialDownloadItem()
        {
            this.SetStyle(ControlStyles.Selectable, true);
            this.SetStyle(ControlStyles.EnableNotifyMessage, true);
            InitializeComponent();

            lblStatus.Text = "";

            this.BackColor = tableLayoutPanel1.BackColor = SystemColors.Control;

            this.ParentChanged += MaterialDownloadItem_ParentChanged;
            lblTitle.TextChanged += label_TextChanged;
            lblStatus.TextChanged += label_TextChanged;
        }

        /// <summary>
        /// Creates a fresh task for this control.
        /// </summary>
        public void NewTask(string json, string path)
        {
            core = new MaterialDownloads();
            core.json = json;
            bind(this);//先绑定后设置值

            // New starts its thread at once and raises Prepare and PrepareComplete immediately, so
            // the handlers must already be attached.
            core.New(json, path);
        }

        /// <summary>
        /// The parent whose events are hooked, kept so they can be unhooked when the control moves.
        /// </summary>
        private Control lastParent;
        private MaterialDownloads core = null;

        /// <summary>
        /// Each handler returns early for a disposed control. When it is called off the UI thread,
        /// it posts itself back through BeginInvoke and then updates controls. The handlers live in
        /// locals so they can refer to themselves and be unsubscribed on dispose.
        /// </summary>
        private static void bind(MaterialDownloadItem item)
        {
            Action<DownloadState, string> prepare_complete = null;
            prepare_complete = (__state, __errmsg) =>
            {
                if (item.IsDisposed || item.Disposing)
                {
                    return;
                }
                if (item.InvokeRequired)
                {
                    item.BeginInvoke(prepare_complete, __state, __errmsg);
                }
                else
                {
                    // A failed preparation detaches and disposes the row, then shows the message.
                    // No database row exists for it.
                    if (__state == DownloadState.Error)
                    {
                        item.Parent = null;
                        item.Dispose();
                        MessageBox.Show(__errmsg, "提示");
                        return;
                    }
                    // On success the real title replaces the preparing placeholder.
                    item.lblTitle.Text = item.core.material.title;
                    item.Show();
                }
            };
            item.core.PrepareComplete += prepare_complete;

            Action<long> filesizegot = null;
            filesizegot = (__filesize) =>
            {
                if (item.IsDisposed || item.Disposing)
                {
                    return;
                }
                if (item.InvokeRequired)
                {
                    item.BeginInvoke(filesizegot, __filesize);
                }
                else
                {
                    // A size of zero or less is shown with the unknown-size text instead of a
                    // formatted number.
                    item.lblTitle.Text = item.core.material.title + " - " + (__filesize <= 0 ? "未知" : Downloads.FormatFileSize(__filesize));
                }
            };
            item.core.FileSizeGot += filesizegot;

            Action<DownloadState> state_change = null;
            state_change = (__state) =>
            {
                if (item.IsDisposed || item.Disposing)
                {
                    return;
                }
                if (item.InvokeRequired)
                {
                    item.BeginInvoke(state_change, __state);
                }
                else
                {
                    // Copies the task state into the control, whose setter drives ChangeStateUI.
                    item.State = __state;
                }
            };
            item.core.StateChange += state_change;

            Action<int, long, long, Material> progress_change = null;
            progress_change = (__percent, __receive, __total, __app) =>
            {
                if (item.IsDisposed || item.Disposing)
                {
                    return;
                }
                if (item.InvokeRequired)
                {
                    item.BeginInvoke(progress_change, __percent, __receive, __total, __app);
                }
                else
                {
                    // The percent comes from PercentComplete, so it lies in 0 to 100 while receive
                    // stays within a known size.
                    item.progressBar1.Value = __percent;
                    item.lblStatus.Text = string.Format("正在下载...[{0}%]    {1}/S", __percent, Downloads.FormatFileSize(__receive), __total > 0 ? Downloads.FormatFileSize(__total) : "未知");
                }
            };
            item.core.ProgressChange += progress_change;

            EventHandler ondispose = null;
            // Detaches three handlers and pauses the task, so a disposed row stops its download.
            // The other handlers stay attached but return early through their IsDisposed check.
            ondispose = (object o, EventArgs e) =>
            {
                if (item.InvokeRequired)
                {
                    item.BeginInvoke(ondispose);
                }
                else
                {
                    item.core.PrepareComplete -= prepare_complete;
                    item.core.StateChange -= state_change;
                    item.core.ProgressChange -= progress_change;

                    prepare_complete = null;
                    state_change = null;
                    progress_change = null;

                    // A waiting task becomes Pause at once. A running one stops after its next
                    // chunk.
                    item.core.Pause();
                }
            };
            item.Disposed += ondispose;

            Action<string, DownloadState> onerror = null;
            onerror = (__msg, __state) =>
            {
                if (item.IsDisposed || item.Disposing)
                {
                    return;
                }
                if (item.InvokeRequired)
                {
                    item.BeginInvoke(onerror, __msg, __state);
                }
                else
                {
                    // Shows the failure text. The button layout follows separately through the
                    // Error state change.
                    item.lblStatus.Text = __msg;
                }
            };
            item.core.Error += onerror;

            Action<bool> removed = null;
            removed = (ok) =>
            {
                if (item.IsDisposed || item.Disposing)
                {
                    return;
                }
                if (item.InvokeRequired)
                {
                    item.BeginInvoke(removed, ok);
                }
                else
                {
                    // After a successful removal the row is detached and both the task's wait
                    // handle and the control are disposed. After a failure the button is enabled
                    // again for another try.
                    if (ok)
                    {
                        item.Parent = null;
                        item.core.Dispose();
                        item.Dispose();
                    }
                    else
                    {
                        item.btnRemove.Enabled = true;
                        item.lblStatus.Text = "删除失败！";
                    }
                }
            };
            item.core.Removed += removed;
        }

        /// <summary>
        /// Builds one row per task in TaskList order. State, title and progress are set before
        /// bind, and with no handle yet, ChangeStateUI runs on this thread.
        /// </summary>
        public static List<MaterialDownloadItem> all()
        {
            List<MaterialDownloadItem> ls = new List<MaterialDownloadItem>();
            foreach (var m in MaterialDownloads.List)
            {
                var i = new MaterialDownloadItem();
                i.core = m;
                i.State = m.State;
                i.lblTitle.Text = m.material.title + " - " + Downloads.FormatFileSize(m.material.size);
                i.progressBar1.Value = m.material.PercentComplete;

                // Called again so the layout applies even when the setter saw no change from its
                // initial value.
                i.ChangeStateUI();
                bind(i);

                ls.Add(i);
            }
            return ls;
        }

        /// <summary>
        /// Turns the current state into status text, progress row and buttons. States with empty
        /// cases leave the earlier layout as it was. Enabling the run button on every call undoes
        /// the disable done in its click handler.
        /// </summary>
        private void ChangeStateUI()
        {
            if (this.IsDisposed || this.Disposing)
            {
                return;
            }
            //按钮是否可用
            btnRunStop.Enabled = true;//所有状态都可用
            btnShowInExplorer.Visible = false;//默认隐藏
            switch (State)
            {
                // While preparing, only the placeholder title shows. With no buttons, nothing can
                // act on a task that has no row yet.
                case DownloadState.Prepare:
                    lblTitle.Text = "获取下载地址...";
                    lblStatus.Text = "";
                    HideProgress();
                    btnRunStop.Visible = false;
                    btnRemove.Visible = false;
                    break;
                case DownloadState.GetSize:
                    lblStatus.Text = "连接中...";
                    break;
                case DownloadState.CheckSpace:
                    break;
                case DownloadState.WriteDB:
                    break;
                case DownloadState.Wait:
                    lblStatus.Text = "排队中...";
                    ShowProgress();
                    btnRunStop.ImageKey = "pause";
                    btnRunStop.Visible = true;
                    btnRemove.Visible = true;
                    break;
                // Removal is hidden while bytes are being written. The user must pause first.
                case DownloadState.Downloading:
                    lblStatus.Text = "下载中...";
                    ShowProgress();
                    btnRunStop.ImageKey = "pause";
                    btnRunStop.Visible = true;
                    btnRemove.Visible = false;
                    break;
                case DownloadState.Pause:
                    lblStatus.Text = "已暂停";
                    ShowProgress();
                    btnRunStop.ImageKey = "start";
                    btnRunStop.Visible = true;
                    btnRemove.Visible = true;
                    break;
                case DownloadState.UnZip:
                    break;
                // Only a finished task offers to open its folder.
                case DownloadState.Complete:
                    lblStatus.Text = "已完成";
                    HideProgress();
                    btnRunStop.Visible = false;
                    btnRemove.Visible = true;
                    btnShowInExplorer.Visible = true;
                    break;
                // The status text is left as the Error handler set it, and the run button offers a
                // retry through Start.
                case DownloadState.Error:
                    HideProgress();
                    btnRunStop.ImageKey = "start";
                    btnRunStop.Visible = true;
                    btnRemove.Visible = true;
                    break;
            }
        }

        /// <summary>
        /// Assigning Text raises TextChanged again, but that call finds no CRLF left, so the text
        /// settles. "a\r\nb" becomes "ab", while a lone '\n' is kept.
        /// </summary>
        void label_TextChanged(object sender, EventArgs e)
        {
            Control l = (Control)sender;
            l.Text = l.Text.Replace("\r\n", "");
        }

        /// <summary>
        /// Moves the event hooks from the old parent to the new one. It also places the row at the
        /// origin and sizes it to the parent: a client width of 500 with a margin of 1 per side
        /// gives 498.
        /// </summary>
        void MaterialDownloadItem_ParentChanged(object sender, EventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }
            if (lastParent != null)
            {
                lastParent.ClientSizeChanged -= Parent_ClientSizeChanged;
                lastParent.ControlAdded -= Parent_ControlAdded;
                lastParent.ControlRemoved -= Parent_ControlRemoved;
            }
            if (this.Parent != null)
            {
                lastParent = this.Parent;
                this.Location = new Point(0, 0);
                this.Width = this.Parent.ClientSize.Width - this.Margin.Horizontal;
                this.Parent.ControlAdded += Parent_ControlAdded;
                this.Parent.ControlRemoved += Parent_ControlRemoved;
                this.Parent.ClientSizeChanged += Parent_ClientSizeChanged;

                this.Parent.PerformLayout();
            }
        }

        /// <summary>
        /// Fires for any sibling, so it acts only when this control is the one removed, then
        /// unhooks and lays the parent out again.
        /// </summary>
        void Parent_ControlRemoved(object sender, ControlEventArgs e)
        {
            if (e.Control == this)
            {
                var p = (Control)sender;
                p.ControlRemoved -= Parent_ControlRemoved;

                p.PerformLayout();
            }
        }

        /// <summary>
        /// When this control is added, it moves to index 0 of the parent's collection and the
        /// parent is laid out again. The hook is removed after its first use.
        /// </summary>
        void Parent_ControlAdded(object sender, ControlEventArgs e)
        {
            if (e.Control == this)
            {
                this.Parent.ControlAdded -= Parent_ControlAdded;
                e.Control.Parent.Controls.SetChildIndex(this, 0);

                this.Parent.PerformLayout();
            }
        }

        /// <summary>
        /// Keeps the row as wide as the parent's client area, less the margins, whenever the parent
        /// resizes.
        /// </summary>
        void Parent_ClientSizeChanged(object sender, EventArgs e)
        {
            if (this.Parent != null && !this.IsDisposed || this.Disposing)
            {
                this.Width = this.Parent.ClientSize.Width - this.Margin.Horizontal;
                this.Parent.PerformLayout();
            }
        }

        /// <summary>
        /// Highlights the focused row with gold around a beige table.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            this.BackColor = Color.Gold;
            tableLayoutPanel1.BackColor = Color.Beige;
            base.OnGotFocus(e);
        }

        /// <summary>
        /// When focus moves to a child such as a button, ContainsFocus is true. The row takes focus
        /// back and keeps its highlight instead of resetting the colors.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            if (ContainsFocus)
            {
                this.Focus();
            }
            else
            {
                this.BackColor = SystemColors.Control;
                tableLayoutPanel1.BackColor = SystemColors.Control;
            }
            base.OnLostFocus(e);
        }

        /// <summary>
        /// Receives messages because of the EnableNotifyMessage style set in the constructor. A
        /// message with code 33 makes the row take focus.
        /// </summary>
        protected override void OnNotifyMessage(Message m)
        {
            if (m.Msg == 33)
            {
                this.Focus();
            }
            base.OnNotifyMessage(m);
        }

        /// <summary>
        /// Disables the button until the next state change re-enables it. Waiting and downloading
        /// tasks are paused, and paused or failed ones are started. Other states do nothing.
        /// </summary>
        private void btnRunStop_Click(object sender, EventArgs e)
        {
            switch (State)
            {
                case DownloadState.Wait:
                    btnRunStop.Enabled = false;
                    core.Pause();
                    break;
                case DownloadState.Downloading:
                    btnRunStop.Enabled = false;
                    core.Pause();
                    break;
                case DownloadState.Pause:
                case DownloadState.Error:
                    btnRunStop.Enabled = false;
                    core.Start();
                    break;
            }
        }

        /// <summary>
        /// For a finished task, DeleteForm both confirms and decides whether the file is deleted.
        /// For any other task the confirmation defaults to Cancel and always deletes the partial
        /// file. The button stays disabled until Removed reports back.
        /// </summary>
        private void btnRemove_Click(object sender, EventArgs e)
        {
            string text;
            DialogResult res;
            bool delfile = false;
            if (State == DownloadState.Complete)
            {
                text = "即将删除“" + core.material.title + "”！\r\n\r\n";
                text += "确定删除该文件吗？";
                var f = new DeleteForm(text);
                res = f.ShowDialog(Parent);
                delfile = f.AllowDeleteFile;
                f.Dispose();
            }
            else
            {
                text = "即将取消下载“" + core.material.title + "”！\r\n\r\n";
                text += "确定取消下载并删除已下载的文件吗？";
                res = MessageBox.Show(text, "删除确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                delfile = true;
            }

            if (res == DialogResult.OK)
            {
                btnRemove.Enabled = false;
                lblStatus.Text = "删除中...";
                core.Remove(delfile);
            }
        }

        private void btnShowInExplorer_Click(object sender, EventArgs e)
        {
            if (File.Exists(core.material.path))
            {
                // Explorer's /select switch opens the folder with the file highlighted. The quotes
                // keep paths with spaces intact.
                ProcessStartInfo psi = new ProcessStartInfo("Explorer.exe", string.Format(@"/Select, ""{0}""", core.material.path));
                Process.Start(psi);
            }
            else
            {
                MessageBox.Show("文件不存在，请重新下载", "提示");
            }
        }

        /// <summary>
        /// Row 1 was created with a default style of height 0. Switching it to Absolute collapses
        /// the row along with the hidden bar.
        /// </summary>
        void HideProgress()
        {
            progressBar1.Visible = false;
            tableLayoutPanel1.RowStyles[1].SizeType = SizeType.Absolute;
        }

        /// <summary>
        /// An AutoSize row grows to fit the bar again. The optional percent sets the bar before it
        /// is shown.
        /// </summary>
        void ShowProgress(int? percent = null)
        {
            tableLayoutPanel1.RowStyles[1].SizeType = SizeType.AutoSize;
            if (percent != null)
                progressBar1.Value = (int)percent;
            progressBar1.Visible = true;
        }
    }
}
