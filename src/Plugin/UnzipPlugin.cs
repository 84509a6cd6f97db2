/*
 * Unpacks a downloaded book archive and registers it on the shelf at the page's request.
 * storageAction validates the request and rejects ids that already have a shelf row or are being
 * unpacked. A new thread then extracts the .ebook archive, decrypts the content database if
 * present, inserts the shelf row and deletes the archive. The locks dictionary and the unpacking
 * set are shared by all calls. An id stays in unpacking from just before its thread starts until
 * that thread finishes, whether it succeeds or fails.
 */
using System;
using LitJson;
using Xilium.CefGlue;
using SQLite;
using System.IO;
using GaldaVex.Lib;
using ICSharpCode.SharpZipLib.Zip;
using GaldaVex;
using System.Threading;
using System.Data;

namespace GaldaVex.Plugin
{
	public sealed class UnzipPlugin : PluginBase
	{
		/// <summary>
		/// Maps each book id to the string used as that id's lock object. Entries are added on
		/// first use and never removed.
		/// </summary>
		private static System.Collections.Generic.Dictionary<string,string> locks = new System.Collections.Generic.Dictionary<string, string>();

		/// <summary>
		/// Holds the ids being unpacked, from the duplicate check until their thread ends.
		/// </summary>
		private static System.Collections.Concurrent.ConcurrentDictionary<string,string> unpacking = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

		[Async(true)]
		public void storageAction(PluginTaskInfo info)
		{
			if (!info.Context.IsValid)
			{
				Console.WriteLine("context is invalid");
				return;
			}
			CefV8Value outvalue;
			CefV8Exception outexception;
			if (info.Context.Enter())
			{
				string _logMsg = "read data error";
				try
				{

					JsonData jsonobj = JsonMapper.ToObject(info.Args);
					// Args is a JSON array whose first element is itself the JSON text of an
					// object with id, url, novelTitle, type and intro, so parsing twice yields
					// that object.
					jsonobj = JsonMapper.ToObject(jsonobj[0].ToString());
					if (jsonobj.Contains("id") && jsonobj.Contains("url") && jsonobj.Contains("novelTitle") && jsonobj.Contains("type") && jsonobj.Contains("intro"))
					{
						_logMsg = "args ok";
						string id = jsonobj["id"].ToString();
						string url = jsonobj["url"].ToString();
						string title = jsonobj["novelTitle"].ToString();
						string intro = jsonobj["intro"].ToString();
						// type must be a JSON number, because any other value makes this cast
						// throw and ends in the failure callback.
						int type = (int)jsonobj["type"];
						// The worker thread later uses this same connection for the insert.
						SQLiteConnection conn = Storage.GetBookDB("0");
						if (conn != null)
						{
							DataTable dataTable = null;
							if (!locks.ContainsKey(id))
							{
								locks.Add(id,id);
							}
							lock (locks[id])
							{
								// Only the duplicate check runs under the lock. The insert happens
								// later on another thread, so the id is kept in unpacking until then.
								dataTable = conn.Query("select * from Stackroom where apkId =?", new object[]
								{
									id
								});
							}
							// If a row for this id already exists or it is being unpacked, the page
							// gets status 9 and nothing is unpacked.
							if (dataTable != null && dataTable.Rows.Count > 0 || unpacking.ContainsKey(id))
							{
								info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)NavigateStatus.Unknow, "已存在"), out outvalue, out outexception);
							}
							else
							{
								// This check runs after the duplicate test and before TryAdd, so a
								// rejected id is never left in unpacking.
								string path = FileSystem.Combine(FileSystem.BooksPath, id);
								if (!IsUnderFolder(FileSystem.BooksPath, path) || !IsUnderFolder(FileSystem.BooksDBPath, FileSystem.Combine(FileSystem.BooksDBPath, id + ".db")))
								{
									throw new ArgumentException("invalid book id");
								}
								unpacking.TryAdd(id, id);
								new Thread(new ThreadStart(delegate
								{
									try
									{
										FastZip fastZip = new FastZip();
										// The archive sits next to its target folder as path plus
										// ".ebook", so for id 42 Books\42.ebook is extracted into
										// Books\42.
										fastZip.ExtractZip(path + ".ebook", path, "");
										string encryptedDbPath = FileSystem.Combine(path, "assets/www/content/magazine.db");
										// A book without the content database still gets its shelf
										// row.
										if (File.Exists(encryptedDbPath))
										{
											string dbPath = FileSystem.Combine(FileSystem.BooksDBPath, id + ".db");
											FileSystem.BookDBDecrypt(encryptedDbPath, dbPath);
										}
										// downloadTime is the millisecond timestamp from
										// getTimeJS, and every unpacked book is stored with
										// isDownload 1 and pathType 0.
										conn.Execute("insert into Stackroom (apkId,theTitle,download,type,intro,downloadTime,isDownload,pathType) values(?,?,?,?,?,?,?,?)", new object[]
										{
											id,
											title,
											url,
											type,
											intro,
											getTimeJS(),
											1,
											0
										});
										// The archive is deleted only after the row is inserted,
										// so on failure it stays in place.
										FileSystem.DeleteFile(path + ".ebook");
										// The id leaves unpacking before the success reply, so a
										// repeat request for it is stopped by the new shelf row
										// instead.
										unpacking.TryRemove(id, out _);
										V8Task.Execute(info.Context, delegate(CefV8Context context)
										{
											if (context.IsValid && context.Enter())
											{
												context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)PluginResult.Status.OK, id), out outvalue, out outexception);
												context.Exit();
											}
										});
									}
									catch (Exception ex)
									{
										// Removing the id on failure lets the page retry the same
										// book.
										unpacking.TryRemove(id, out _);
										V8Task.Execute(info.Context, delegate(CefV8Context context)
										{
											if (context.IsValid && context.Enter())
											{
												context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)NavigateStatus.Unknow, "解压失败"), out outvalue, out outexception);
												context.TryEval("console.log('storageAction'," + PluginBase.JSString(_logMsg + ", err:" + ex.Message + ", StackTrace:\r\n" + ex.StackTrace, "\"") + ")", out outvalue, out outexception);
												context.Exit();
											}
										});
									}
								})).Start();
							}
						}
						else
						{
							info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)NavigateStatus.Unknow, "数据库打开失败"), out outvalue, out outexception);
						}
					}
					else
					{
						info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)NavigateStatus.Unknow, _logMsg), out outvalue, out outexception);
					}
				}
				catch (Exception e)
				{
					info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)NavigateStatus.Unknow, "解压失败"), out outvalue, out outexception);
					info.Context.TryEval("console.log('storageAction'," + PluginBase.JSString(_logMsg + ", err:" + e.Message + ", StackTrace:\r\n" + e.StackTrace, "\"") + ")", out outvalue, out outexception);
				}
				info.Context.Exit();
			}
		}

		private static bool IsUnderFolder(string baseFolder, string path)
		{
			// This is the same containment test as in DeletePlugin: the base gains a trailing
			// separator, and the resolved path must start with it, ignoring case.
			string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
			{
				root += Path.DirectorySeparatorChar;
			}
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		private static string getTimeJS()
		{
			// Returns milliseconds since the Unix epoch with no fraction, the form JavaScript's
			// Date.getTime uses. ToString("0") rounds, so 1500.6 ms gives "1501".
			return (DateTime.UtcNow - new DateTime(1970,1,1)).TotalMilliseconds.ToString("0");
		}

		public UnzipPlugin()
		{
		}
	}
}
