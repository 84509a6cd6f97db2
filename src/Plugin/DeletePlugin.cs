/*
 * Deletes a downloaded book at the page's request and reports the result to the Cordova callback
 * id. deleteAction first checks that the book id stays inside the book folders. A new thread then
 * removes the book's shelf row, its folder and its database file. Replies go back through V8Task
 * against the saved context instead of running on the worker thread.
 */
using System;
using LitJson;
using Xilium.CefGlue;
using SQLite;
using System.IO;
using GaldaVex.Lib;
using GaldaVex;
using System.Threading;

namespace GaldaVex.Plugin
{
	public sealed class DeletePlugin : PluginBase
	{
		/// <summary>
		/// Expects Args to be a JSON array whose first element is the book id as a string; anything
		/// else gets an error callback.
		/// </summary>
		[Async(true)]
		public void deleteAction(PluginTaskInfo info)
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
				// Starts as the parse-failure text and becomes "args ok" once the id is read, so
				// logged errors show how far parsing got.
				string _logMsg = "read data error";
				try
				{

					JsonData jsonobj = JsonMapper.ToObject(info.Args);
					if (jsonobj.Count > 0 && jsonobj[0].IsString)
					{
						_logMsg = "args ok";
						string id = jsonobj[0].ToString();
						string path = FileSystem.Combine(FileSystem.BooksPath, id);
						// Both the book folder and the database file are checked, so an id such as
						// "..\x" that resolves outside either folder throws and reaches the catch
						// below.
						if (!IsUnderFolder(FileSystem.BooksPath, path) || !IsUnderFolder(FileSystem.BooksDBPath, FileSystem.Combine(FileSystem.BooksDBPath, id + ".db")))
						{
							throw new ArgumentException("invalid book id");
						}
						new Thread(new ThreadStart(delegate()
						{
							try
							{
								// The shelf row is removed from database "0" even when no folder
								// exists for the id.
								SQLiteConnection conn = Storage.GetBookDB("0");
								if (conn != null)
								{
									conn.Execute("delete from stackroom where apkId =?", id);
								}
								if (Directory.Exists(path))
								{
									// The book's database is closed and given 500 ms before its
									// folder and .db file are deleted, and the .db file is removed
									// only when the folder exists.
									Storage.CloseBookDB(id);
									System.Threading.Thread.Sleep(500);
									FileSystem.DeleteDirectory(path);
									string dbPath = FileSystem.Combine(FileSystem.BooksDBPath, id + ".db");
									File.Delete(dbPath);
								}
                                // The reply is handed to V8Task with the saved context and is not
                                // run on this worker thread.
                                V8Task.Execute(info.Context, (CefV8Context context) =>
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
                                V8Task.Execute(info.Context, (CefV8Context context) =>
                                {
                                    if (context.IsValid && context.Enter())
                                    {
                                        context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)NavigateStatus.Unknow, "删除失败"), out outvalue, out outexception);
                                        context.TryEval("console.log('deleteAction'," + PluginBase.JSString(_logMsg + ", err:" + ex.Message + ", StackTrace:\r\n" + ex.StackTrace, "\"") + ")", out outvalue, out outexception);
                                        context.Exit();
                                    }
                                });
							}
						})).Start();
					}
					else
					{
						info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)NavigateStatus.Unknow, _logMsg), out outvalue, out outexception);
					}

				}
                catch (Exception e)
				{
					info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)NavigateStatus.Unknow, "删除失败"), out outvalue, out outexception);
					info.Context.TryEval("console.log('deleteAction'," + PluginBase.JSString(_logMsg + ", err:" + e.Message + ", StackTrace:\r\n" + e.StackTrace, "\"") + ")", out outvalue, out outexception);
				}
				// Pairs with the Enter above, while the worker thread enters the context
				// separately when it replies.
				info.Context.Exit();
			}
		}

		private static bool IsUnderFolder(string baseFolder, string path)
		{
			// An empty base folder means the current directory.
			string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
			// The trailing separator keeps a sibling folder such as "Books2" from passing as
			// inside "Books".
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
			{
				root += Path.DirectorySeparatorChar;
			}
			// The comparison ignores case. For a base of C:\Books, the path C:\Books\..\x resolves
			// to C:\x and fails the prefix test.
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		public DeletePlugin()
		{
		}
	}
}
