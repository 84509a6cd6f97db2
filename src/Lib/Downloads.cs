/*
 * Queues and runs downloads of books made of chapters and zipped lessons, keeping their records in
 * a local SQLite file and their files under the user's Personal folder. A static constructor
 * reloads saved books into the shared task list. New parses a book's JSON on a worker thread,
 * checks disk space, fetches the cover, writes the rows in one transaction, then either takes a
 * pool slot or waits. PrivateStart walks the lessons in order, resuming each from its partial .tmp
 * file with an HTTP range request, then unzipping it and recording progress. When a running book
 * completes, pauses or fails, the StateChange handler frees its slot and starts the next waiting
 * book, and Remove waits on allDone before deleting rows and files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Threading;
using GaldaVex.Lib;
using LitJson;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;

namespace GaldaVex.Lib
{
	/// <summary>
	/// Each instance drives one book; the static members hold the shared connection, the list of
	/// all books and the pool of running ones.
	/// </summary>
	public class Downloads : IDisposable
	{
		/// <summary>
		/// Binary units used by FormatFileSize, each 1024 times the one before.
		/// </summary>
		const long SIZE_KB = 1024;
		const long SIZE_MB = 1048576;
		const long SIZE_GB = 1073741824;
		const long SIZE_TB = 1099511627776;
		/// <summary>
		/// Largest number of books downloading at once; autostart, Start and New compare the pool's
		/// count against it.
		/// </summary>
		static ushort MAX_TASKS = 1;
		/// <summary>
		/// Maps a book id to the instance downloading it; New and Start add entries under a lock,
		/// and the StateChange and Removed handlers take them out.
		/// </summary>
		static Dictionary<string, Downloads> DownloadsPool = new Dictionary<string, Downloads>(MAX_TASKS);
		/// <summary>
		/// Every known book, reloaded books first in load order, then books in the order they were
		/// added; next() scans it front to back.
		/// </summary>
		static DownloadTaskList TaskList = new DownloadTaskList();
		public static DownloadTaskList List
		{
			get
			{
				return TaskList;
			}
		}

		/// <summary>
		/// One connection shared by the static constructor and every worker and timer thread.
		/// </summary>
		static SQLiteConnection conn = null;
		System.Threading.Timer timer = null;
		/// <summary>
		/// Byte count seen at the progress timer's last tick, reset to zero before each transfer.
		/// </summary>
		long lastReceive = 0;
		public static event Action<App> AppDownloaded;

		public string json;
		public Book book;
		/// <summary>
		/// Set by Pause and cleared by Start; the transfer loop checks it after each chunk it
		/// reads.
		/// </summary>
		bool pause;

		static Downloads()
		{
			// Each table is created only when the catalogue query finds it missing, and errors
			// while creating are ignored.
			conn = new SQLiteConnection(FileSystem.Combine(FileSystem.AppDataPath, "dm.dat"));
			Boolean exist = false;
			Int32 count = conn.Scalar<Int32>("SELECT COUNT(*) FROM sqlite_master where type='table' and name=?", out exist, new Object[] { typeof(App).Name });
			if (exist && count == 0)
			{
				try
				{
					conn.CreateTable<App>();
				}
				catch
				{

				}
			}
			count = conn.Scalar<Int32>("SELECT COUNT(*) FROM sqlite_master where type='table' and name=?", out exist, new Object[] { typeof(Chapter).Name });
			if (exist && count == 0)
			{
				try
				{
					conn.CreateTable<Chapter>();
				}
				catch
				{

				}
			}
			count = conn.Scalar<Int32>("SELECT COUNT(*) FROM sqlite_master where type='table' and name=?", out exist, new Object[] { typeof(Book).Name });
			if (exist)
			{
				if (count == 0)
				{
					try
					{
						conn.CreateTable<Book>();
					}
					catch
					{

					}
				}
				else
				{
					// Saved books come back oldest first by starttime, which sets their TaskList
					// order and so which waiting book next() picks first.
					List<Book> books = conn.Query<Book>("select * from Book order by starttime");
					foreach (Book book in books)
					{
						// Chapters and lessons come from separate queries because the lists are
						// not columns of the book row.
						book.chapterAppVoList = conn.Query<Chapter>("select * from Chapter where bookId=?", new Object[] { book.id });
						foreach (Chapter chapter in book.chapterAppVoList)
						{
							chapter.appByChapterVoList = conn.Query<App>("select * from App where chapterId=?", new Object[] { chapter.id });
						}
						// book is assigned before State so the StateChange handler can see it;
						// setting Complete runs that handler, which can already start a waiting
						// book loaded earlier in this loop.
						Downloads item = new Downloads();
						item.book = book;
						if (book.completed)
						{
							item.State = DownloadState.Complete;
						}
						else
						{
							// Any unfinished book reloads as Wait, including one that was paused
							// or had failed.
							item.State = DownloadState.Wait;
						}
						TaskList.Add(item);
					}
				}
			}
		}

		/// <summary>
		/// Each pass starts the first waiting book not yet pooled; with MAX_TASKS at 1 the loop
		/// runs at most once.
		/// </summary>
		public static void autostart()
		{
			for (int i = 0; i < MAX_TASKS && DownloadsPool.Count < MAX_TASKS; i++)
			{
				start(next());
			}
		}

		/// <summary>
		/// A null from next() means no book is waiting, so nothing starts.
		/// </summary>
		static void start(Downloads item)
		{
			if (item == null)
			{
				return;
			}
			item.Start();
		}

		/// <summary>
		/// Returns the first book in list order that is waiting and not already pooled, or null
		/// when none is.
		/// </summary>
		static Downloads next()
		{
			foreach (Downloads item in TaskList)
			{
				if (item.state == DownloadState.Wait && !DownloadsPool.ContainsKey(item.book.id))
				{
					return item;
				}
			}
			return null;
		}

		DownloadState state = DownloadState.UnInitialized;
		DownloadState _last_state = DownloadState.UnInitialized;

		/// <summary>
		/// The setter does nothing when the value is unchanged; otherwise it moves the old value to
		/// LastState and raises StateChange synchronously on the calling thread.
		/// </summary>
		public DownloadState State
		{
			get
			{
				return state;
			}
			set
			{
				if (state != value)
				{
					LastState = state;
					state = value;
					if (StateChange != null)
					{
						StateChange.Invoke(State);
					}
				}
			}
		}

		/// <summary>
		/// Error handlers receive this, so after a failure it names the step that failed, and
		/// PrivateStart reads it to choose where a retry resumes.
		/// </summary>
		public DownloadState LastState
		{
			get
			{
				return _last_state;
			}
			protected set
			{
				_last_state = value;
			}
		}

		/// <summary>
		/// These events are raised on the threads started by New, Start and Remove or on the
		/// progress timer's thread; PrepareComplete passes the state and an error text, which is
		/// null when parsing succeeded.
		/// </summary>
		public event Action<DownloadState, string> PrepareComplete;

		public event Action<DownloadState> CheckSpaceComplete;

		public event Action<DownloadState> Completed;

		public event Action<DownloadState> StateChange;

		/// <summary>
		/// Passes the whole percent, bytes received, declared zip size and the lesson.
		/// </summary>
		public event Action<int, long, long, App> ProgressChange;

		/// <summary>
		/// Passes the lesson's position in Book.All, the lesson count and the lesson.
		/// </summary>
		public event Action<int, int, App> IndexChange;

		public event Action<bool> Removed;

		/// <summary>
		/// Passes a message and the state that was active when the failure happened.
		/// </summary>
		public event Action<string, DownloadState> Error;

		public Downloads()
		{
			StateChange += delegate(DownloadState _state)
			{
				// Complete, Pause and Error all free this book's slot in the pool and let the next
				// waiting book start, so the pool never holds a book that has stopped. A book refused
				// in New (unreadable, or the id of one already listed) holds no slot of its own.
				if (_state == DownloadState.Complete || _state == DownloadState.Pause || _state == DownloadState.Error)
				{
					lock (DownloadsPool)
					{
						Downloads held;
						if (book != null && DownloadsPool.TryGetValue(book.id, out held) && held == this)
						{
							DownloadsPool.Remove(book.id);
						}
					}
					start(next());
				}
			};
			// After a successful removal the book leaves the list and, if it still held a pool
			// slot, frees it and starts the next waiting book; removing by key returns false
			// rather than failing when Remove already dropped it.
			Removed += delegate(Boolean ok)
			{
				if (ok)
				{
					lock (TaskList)
					{
						TaskList.Remove(book.id);
					}
					if (DownloadsPool.ContainsKey(book.id))
					{
						lock (DownloadsPool)
						{
							DownloadsPool.Remove(book.id);
						}
						start(next());
					}
				}
			};
		}

		/// <summary>
		/// All work runs on a new thread, so the call returns at once and results arrive only
		/// through State and the events.
		/// </summary>
		public void New(string json)
		{
			new Thread(delegate()
			{
				string _text = null;
				try
				{
					State = DownloadState.Prepare;
					book = JsonMapper.ToObject<Book>(json);
					// DownloadTaskList compares ids ignoring case, so an id that differs only in
					// case counts as already listed.
					if (String.IsNullOrWhiteSpace(book.id)
						|| TaskList.Contains(book.id))
					{
						// This exception type is caught on its own to choose the already-listed
						// message; every other failure, the FormatException below included, gets
						// the generic one.
						throw new InvalidDataException();
					}
					// The ids become folder names under the user's documents folder, so "." and
					// ".." and names with invalid path characters are rejected here, as is a book
					// whose chapter list, a chapter, its lesson list or a lesson is missing.
					if (!IsPlainName(book.id) || book.chapterAppVoList == null)
					{
						throw new FormatException();
					}
					if (book.chapterAppVoList != null)
					{
						foreach (Chapter chapter in book.chapterAppVoList)
						{
							if (chapter == null || chapter.appByChapterVoList == null)
							{
								throw new FormatException();
							}
							foreach (App app in chapter.appByChapterVoList)
							{
								if (app == null || !IsPlainName(app.id))
								{
									throw new FormatException();
								}
							}
						}
					}
					// Keeping the raw JSON on the book stores it with the Book row.
					book.json = json;
				}
				catch (InvalidDataException)
				{
					State = DownloadState.Error;
					_text = "该书已在下载列表中，不能重复下载！";
				}
				catch (Exception)
				{
					State = DownloadState.Error;
					_text = "获取下载地址出错，请稍候重试！";
				}
				// Raised on success too, with a null text.
				if (PrepareComplete != null)
				{
					PrepareComplete.Invoke(State, _text);
				}
				// A refused book is never added to TaskList or the pool.
				if (State == DownloadState.Error)
				{
					return;
				}
				//保存文件的文件夹
				book.path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + "秒秒学" + Path.DirectorySeparatorChar + book.id;
				//检测空间
				State = DownloadState.CheckSpace;
				long space = new DriveInfo(book.path).AvailableFreeSpace;//磁盘剩余空间大小（已格式化）
				// Needs three times the total declared zip size free; for example, 200 MB of
				// lessons needs at least 600 MB. Book.Size sums the lessons on first use.
				if (space < book.Size * 3L)
				{
					State = DownloadState.Error;
				}
				if (CheckSpaceComplete != null)
				{
					CheckSpaceComplete.Invoke(State);
				}
				if (State == DownloadState.Error)
				{
					if (Error != null)
						Error.Invoke("空间不足，请清理磁盘后重试！", LastState);
					return;
				}
				//下载封面图
				try
				{
					// A failed cover download is ignored and coverUrl keeps its remote address; on
					// success it becomes the local file path before the row is written.
					using (WebClient client = new WebClient())
					{
						string path = book.path + Path.DirectorySeparatorChar + "cover.jpg";
						Directory.CreateDirectory(book.path);
						client.DownloadFile(book.coverUrl, path);
						book.coverUrl = path;
					}
				}
				catch
				{

				}
				//写入数据库
				State = DownloadState.WriteDB;
				// Book, chapters and lessons go in one transaction, so a failure rolls back every
				// insert.
				conn.BeginTransaction();
				try
				{
					conn.Insert(book);
					foreach (Chapter chapter in book.chapterAppVoList)
					{
						conn.Insert(chapter);
						foreach (App app in chapter.appByChapterVoList)
						{
							conn.Insert(app);
						}
					}
					conn.Commit();
				}
				catch
				{
					conn.Rollback();
					State = DownloadState.Error;
					if (Error != null)
						Error.Invoke("写入数据失败！", LastState);
					return;
				}
				//加入下载列表
				lock (TaskList)
				{
					TaskList.Add(this);
				}
				//加入下载队列池
				bool pooled = false;
				// The count check and the insert share one lock so two threads cannot both take
				// the last slot, while the download itself runs outside it.
				lock (DownloadsPool)
				{
					if (DownloadsPool.Count < MAX_TASKS)
					{
						DownloadsPool.Add(book.id, this);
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
			}).Start();
		}

		private static bool IsPlainName(string name)
		{
			return !String.IsNullOrWhiteSpace(name)
				&& name != "." && name != ".."
				&& name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
		}

		/// <summary>
		/// Starts signaled; PrivateStart resets it while lessons transfer and sets it on pause or
		/// when the loop ends, so Remove waits for the loop to stop.
		/// </summary>
		ManualResetEvent allDone = new ManualResetEvent(true);

		/// <summary>
		/// Called from New or Start once a pool slot is taken; a book that failed earlier at the
		/// space check or the database step repeats the steps from that point before downloading.
		/// </summary>
		private void PrivateStart()
		{
			// LastState of CheckSpace means the space check itself failed, so the check and the
			// cover download run again.
			if (State == DownloadState.Error && LastState == DownloadState.CheckSpace)
			{
				//保存文件的文件夹
				book.path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + "秒秒学" + Path.DirectorySeparatorChar + book.id;
				//检测空间
				State = DownloadState.CheckSpace;
				long space = new DriveInfo(book.path).AvailableFreeSpace;//磁盘剩余空间大小（已格式化）
				if (space < book.Size * 3L)
				{
					State = DownloadState.Error;
				}
				if (CheckSpaceComplete != null)
				{
					CheckSpaceComplete.Invoke(State);
				}
				if (State == DownloadState.Error)
				{
					if (Error != null)
						Error.Invoke("空间不足，请清理磁盘后重试！", LastState);
					return;
				}
				//下载封面图
				try
				{
					using (WebClient client = new WebClient())
					{
						string path = book.path + Path.DirectorySeparatorChar + "cover.jpg";
						Directory.CreateDirectory(book.path);
						client.DownloadFile(book.coverUrl, path);
						book.coverUrl = path;
					}
				}
				catch
				{

				}
			}
			// A retry that has just passed the space check, or that failed while writing the
			// database, makes the inserts inside a new transaction, so a half-written book never
			// stays behind, and then joins the download list as New would have.
			if (State == DownloadState.CheckSpace || State == DownloadState.Error && LastState == DownloadState.WriteDB)
			{
				//写入数据库
				State = DownloadState.WriteDB;
				conn.BeginTransaction();
				try
				{
					conn.Insert(book);
					foreach (Chapter chapter in book.chapterAppVoList)
					{
						conn.Insert(chapter);
						foreach (App app in chapter.appByChapterVoList)
						{
							conn.Insert(app);
						}
					}
					conn.Commit();
				}
				catch
				{
					conn.Rollback();
					State = DownloadState.Error;
					if (Error != null)
						Error.Invoke("写入数据失败！", LastState);
					return;
				}
				lock (TaskList)
				{
					TaskList.Add(this);
				}
			}
			allDone.Reset();
			State = DownloadState.Downloading;
			if (String.IsNullOrWhiteSpace(book.path))
			{
				book.path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + "秒秒学" + Path.DirectorySeparatorChar + book.id;
			}
			if (!Directory.Exists(book.path))
			{
				Directory.CreateDirectory(book.path);
			}
			// NextDownload starts at book.Index and skips unzipped lessons, so a resumed book
			// continues at its first unfinished lesson.
			for (App app = book.NextDownload(); app != null; app = book.NextDownload())
			{
				if (IndexChange != null)
				{
					IndexChange.Invoke(book.Index, book.Total, app);
				}
				// A lesson always goes to "<book folder>/<id>", whatever path came with the book.
				if (app.path != book.path + Path.DirectorySeparatorChar + app.id)
				{
					app.path = book.path + Path.DirectorySeparatorChar + app.id;
					conn.Execute("update App set path=? where id=?", new Object[] { app.path, app.id });
				}
				// The partial transfer lives beside the lesson folder as "<path>.tmp"; its length
				// on disk, not the stored receive value, decides where a resumed download
				// restarts. A lesson whose .tmp is gone before it was unzipped is fetched again.
				string file = app.path + ".tmp";
				// The transfer is skipped only when the byte count already matches the declared
				// size and the .tmp still exists, which leaves the lesson for the unzip step.
				if (!app.Downloaded || !File.Exists(file))
				{
					FileStream stream;
					if (File.Exists(file))
					{
						// OpenWrite opens at the start of the file; seeking by its length moves to
						// the end so new bytes are appended.
						stream = File.OpenWrite(file);
						app.receive = stream.Length;
						stream.Seek(app.receive, SeekOrigin.Current);
					}
					else
					{
						stream = new FileStream(file, FileMode.Create);
						app.receive = 0L;
					}

					HttpWebResponse response = null;
					try
					{
						try
						{
							HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(app.appZipUrl);
							if (app.receive > 0)
							{
								// The resume request asks for the rest, from the bytes already saved.
								request.AddRange(app.receive);
							}
							response = (HttpWebResponse)request.GetResponse();
							// A server that ignores the range sends the whole archive, which then
							// replaces what was saved.
							if (app.receive > 0 && response.StatusCode != HttpStatusCode.PartialContent)
							{
								stream.SetLength(0);
								app.receive = 0L;
							}
							Stream responseStream = response.GetResponseStream();
							byte[] bytes = new byte[1024];
							Int32 length = 0;
							int percent = 0;
							//每秒计时器
							this.lastReceive = 0;
							// Fires at once and then every second; it raises ProgressChange and
							// saves receive only when the whole percent has moved, so listeners
							// and the database get at most one update per second.
							timer = new System.Threading.Timer(
								new System.Threading.TimerCallback(delegate(Object obj)
								{
									this.lastReceive = app.receive;
									if (percent != app.PercentComplete)
									{
										percent = app.PercentComplete;
										if (ProgressChange != null)
											ProgressChange.Invoke(percent, app.receive, app.appZipSize, app);
										conn.Execute("update App set receive=? where id=?", new Object[] { app.receive, app.id });
									}
								})
								, null, 0, 1000);
							// Reads 1 KB at a time, and the pause flag is checked after each read,
							// so a pause takes effect after at most one more chunk.
							while ((length = responseStream.Read(bytes, 0, 1024)) > 0)
							{
								stream.Write(bytes, 0, length);
								app.receive += length;
								if (pause)
								{
									timer.Dispose();
									// Index is clamped at zero, so this never goes negative.
									book.Index--;//下载中断时要把当前任务退回去
									stream.Close();
									responseStream.Close();
									conn.Execute("update App set receive=? where id=?", new Object[] { app.receive, app.id });
									// Pause runs the StateChange handler, which frees the pool
									// slot and may start another book, before allDone lets a
									// waiting Remove go on.
									State = DownloadState.Pause;
									allDone.Set();
									return;
								}
							}
							// The final count is saved here because the timer writes only when the
							// percent changes.
							timer.Dispose();
							stream.Close();
							responseStream.Close();
							conn.Execute("update App set receive=? where id=?", new Object[] { app.receive, app.id });
						}
						catch
						{
							// Any failure in the request or the read ends the whole book in Error;
							// the lesson loop is left and the book stays unfinished.
							if (timer != null)
							{
								timer.Dispose();
							}
							if (response != null)
							{
								response.Close();
							}
							stream.Close();
							State = DownloadState.Error;
							if (Error != null)
								Error.Invoke("下载失败，请检测网络连接！", LastState);
							break;
						}
					}
					finally
					{
						// Runs after every transfer attempt, including a pause or a failure.
						Thread.Sleep(300);
					}
				}
				// Unzips whatever the .tmp holds once it exists, whether or not receive matched
				// the declared size; the unziped flag is saved before the file is deleted.
				if (!app.unziped && File.Exists(file))
				{
					try
					{
						FastZip zip = new FastZip();
						zip.ExtractZip(file, app.path, "");
						conn.Execute("update App set unziped=? where id=?", new Object[] { true, app.id });
						app.unziped = true;
						Thread.Sleep(300);
						FileSystem.DeleteFile(file);
					}
					catch
					{
						State = DownloadState.Error;
						if (Error != null)
							Error.Invoke("提取资源失败！", LastState);
						break;
					}
					try
					{
						// Exceptions from AppDownloaded handlers are swallowed so a handler cannot
						// stop the book.
						if (AppDownloaded != null)
							AppDownloaded.Invoke(app);
					}
					catch
					{

					}
				}
			}
			// Reached after the last lesson or after a break on error; a paused transfer returns
			// earlier.
			allDone.Set();
			if (State != DownloadState.Error && State != DownloadState.Pause)
			{
				// Only a run that ended without Error or Pause marks the book completed in the
				// database.
				conn.Execute("update Book set completed=? where id=?", new Object[] { true, book.id });
				State = DownloadState.Complete;
				if (Completed != null)
				{
					Completed.Invoke(State);
				}
			}
		}

		/// <summary>
		/// Clears any earlier pause, then tries for a slot on a new thread; without one the book
		/// moves to Wait, and the StateChange handler starts it when a slot frees.
		/// </summary>
		public void Start()
		{
			pause = false;
			new Thread(new ThreadStart(delegate()
			{
				bool pooled = false;
				lock (DownloadsPool)
				{
					if (DownloadsPool.Count < MAX_TASKS)
					{
						DownloadsPool.Add(book.id, this);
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
			})).Start();
		}

		/// <summary>
		/// A waiting book holds no slot, so it pauses at once; otherwise only the flag is set,
		/// which takes effect inside the transfer loop.
		/// </summary>
		public void Pause()
		{
			if (State == DownloadState.Wait)
			{
				State = DownloadState.Pause;
				return;
			}
			pause = true;
		}

		/// <summary>
		/// Deletion runs on its own thread after allDone is signaled, so it does not overlap a
		/// running lesson loop.
		/// </summary>
		public void Remove()
		{
			if (State != DownloadState.Complete)
			{
				Pause();
			}
			new Thread(new ThreadStart(delegate()
			{
				allDone.WaitOne();
				bool ok = false;
				// Up to three attempts, each after 300 ms; a null book never succeeds and ends
				// with Removed(false).
				int retry = 3;
				do
				{
					retry--;
					Thread.Sleep(300);
					try
					{
						if (book != null)
						{
							// Rows go children first: lessons and chapters by bookId, then the
							// book itself.
							conn.Execute("delete from App where bookId=?", new Object[] { book.id });
							conn.Execute("delete from Chapter where bookId=?", new Object[] { book.id });
							conn.Execute("delete from Book where id=?", new Object[] { book.id });
							if (Directory.Exists(book.path))
							{
								Directory.Delete(book.path, true);
							}
							TaskList.Remove(book.id);
							ok = true;
						}
					}
					catch
					{
					}
				} while (!ok && retry > 0);
				if (Removed != null)
				{
					Removed.Invoke(ok);
				}
			})).Start();
		}

		/// <summary>
		/// Serves both the JSON parsed in New and the Book table; SQLite-net maps properties, so
		/// the chapterAppVoList field is not a column and is rebuilt from the Chapter table on
		/// load.
		/// </summary>
		public class Book
		{
			[Indexed]
			[PrimaryKey]
			public string id { get; set; }
			public string name { get; set; }
			public string coverUrl { get; set; }
			public string path { get; set; }
			public string json { get; set; }
			/// <summary>
			/// Set to the construction time for a new book; rows loaded from the table carry their
			/// stored value, which orders the reload.
			/// </summary>
			[Indexed]
			public DateTime starttime { get; set; }
			public bool completed { get; set; }
			public List<Chapter> chapterAppVoList;
			private Object _sizeLock = new Object();
			private Int64? _size;
			public Book()
			{
				starttime = DateTime.Now;
				completed = false;
			}

			/// <summary>
			/// Sum of every lesson's appZipSize, computed once under a lock and cached; assigning
			/// it replaces the cached value.
			/// </summary>
			public Int64 Size
			{
				get
				{
					lock (_sizeLock)
					{
						if (!_size.HasValue)
						{
							_size = 0;
							foreach (Chapter chapter in chapterAppVoList)
							{
								foreach (App app in chapter.appByChapterVoList)
								{
									_size += app.appZipSize;
								}
							}
						}
					}
					return _size.Value;
				}
				set
				{
					_size = value;
				}
			}

			List<App> all;
			/// <summary>
			/// Lessons of all chapters flattened in chapter order, built once and not rebuilt if
			/// the chapter lists change afterwards.
			/// </summary>
			public List<App> All
			{
				get
				{
					if (all == null)
					{
						all = new List<App>();
						foreach (Chapter chapter in chapterAppVoList)
						{
							all.AddRange(chapter.appByChapterVoList);
						}
					}
					return all;
				}
			}

			int index;
			/// <summary>
			/// Not stored, so a reloaded book starts scanning at zero; both accessors clamp
			/// negatives to zero.
			/// </summary>
			[Ignore]
			public int Index
			{
				get
				{
					return Math.Max(0, index);
				}
				set
				{
					index = Math.Max(0, value);
				}
			}

			/// <summary>
			/// -1 until All has been built; NextDownload builds it, so IndexChange always sees the
			/// real count.
			/// </summary>
			[Ignore]
			public int Total
			{
				get
				{
					if (all != null)
					{
						return all.Count;
					}
					return -1;
				}
			}

			/// <summary>
			/// Example: with lessons A (unzipped), B and C and Index 0, it returns B and sets Index
			/// to 1; lessons before Index are not revisited, and null means none remain.
			/// </summary>
			public App NextDownload()
			{
				for (var i = Index; i < All.Count; i++)
				{
					if (All[i] != null && !All[i].Completed)
					{
						Index = i;
						return All[i];
					}
				}
				return null;
			}
		}

		/// <summary>
		/// appByChapterVoList is a field, so it comes from JSON or the static constructor's query,
		/// not from the Chapter row.
		/// </summary>
		public class Chapter
		{
			[Indexed]
			[PrimaryKey]
			public string id { get; set; }
			[Indexed]
			public string bookId { get; set; }
			public string name { get; set; }
			[Indexed]
			public int serialNumber { get; set; }

			public List<App> appByChapterVoList;
		}

		/// <summary>
		/// receive is the byte count saved so far, and path is the folder the zip is extracted
		/// into.
		/// </summary>
		public class App
		{
			[PrimaryKey]
			[Indexed]
			public string id { get; set; }
			[Indexed]
			public string chapterId { get; set; }
			[Indexed]
			public string bookId { get; set; }
			public string name { get; set; }
			public string appUrl { get; set; }
			public string appZipUrl { get; set; }
			[Indexed]
			public int serialNumber { get; set; }
			public Int64 appZipSize { get; set; }
			public String path { get; set; }
			public Int64 receive { get; set; }
			public Boolean unziped { get; set; }
			public Boolean Downloaded
			{
				get
				{
					// A lesson counts as downloaded once it is unzipped, or before that when the
					// byte count exactly equals appZipSize.
					return unziped || receive == appZipSize;
				}
			}
			/// <summary>
			/// Downloaded is true whenever unziped is, so this equals unziped.
			/// </summary>
			public Boolean Completed
			{
				get
				{
					return unziped && Downloaded;
				}
			}
			public Int32 PercentComplete
			{
				get
				{
					// Whole-number percent using integer division. For example, 999 of 1000 bytes
					// gives 99. A size of zero gives 0, and a zip longer than declared stays at 100.
					return appZipSize == 0 ? 0 : (Int32)(Math.Min(receive, appZipSize) * 100 / appZipSize);
				}
			}
			public App()
			{
				unziped = false;
			}
		}

		/// <summary>
		/// Prepare, CheckSpace and WriteDB are set by New; Downloading, Pause, Complete and Error
		/// by PrivateStart; Wait marks a book with no pool slot.
		/// </summary>
		public enum DownloadState
		{
			UnInitialized = -1,
			Prepare = 0,
			CheckSpace = 1,
			WriteDB = 2,
			Wait = 3,
			Downloading = 4,
			Pause = 5,
			UnZip = 6,
			Complete = 7,
			Error = 8
		}

		/// <summary>
		/// Keyed by book id ignoring case, so Contains and Remove take an id and a second book with
		/// the same id cannot be added.
		/// </summary>
		public class DownloadTaskList : KeyedCollection<string, Downloads>
		{
			public DownloadTaskList()
				: base(StringComparer.OrdinalIgnoreCase)
			{
			}

			protected override string GetKeyForItem(Downloads item)
			{
				return item.book.id;
			}
		}

		#region 格式化文件大小
		/// <summary> 
		/// 格式化文件大小 
		/// </summary> 
		public static String FormatFileSize(Int64 fileSize)
		{
			// Uses 1024-based units with two decimals in the current culture; for example 1536
			// gives 1.50 KB and 512 gives 512 B, while a negative size gives an empty string.
			if (fileSize < 0)
			{
				return "";
			}
			else if (fileSize >= SIZE_TB)
			{
				return string.Format("{0:########0.00} TB", ((Double)fileSize) / SIZE_TB);
			}
			else if (fileSize >= SIZE_GB)
			{
				return string.Format("{0:########0.00} GB", ((Double)fileSize) / SIZE_GB);
			}
			else if (fileSize >= SIZE_MB)
			{
				return string.Format("{0:####0.00} MB", ((Double)fileSize) / SIZE_MB);
			}
			else if (fileSize >= SIZE_KB)
			{
				return string.Format("{0:####0.00} KB", ((Double)fileSize) / SIZE_KB);
			}
			else
			{
				return string.Format("{0} B", fileSize);
			}
		}
		#endregion
		/// <summary>
		/// Releases the wait handle that Remove waits on.
		/// </summary>
		public void Dispose()
		{
			allDone.Close();
			allDone.Dispose();
		}
	}
}
