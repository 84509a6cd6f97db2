/*
 * Answers the page's loadAction request for a book id by making sure a decrypted database exists
 * at BooksDBPath/id.db, creating it from an older folder layout's magazine.db when needed. On
 * success it stamps the open time through the connection from Storage.GetBookDB("0") and reads the
 * page width and height from the book database. It then replies through
 * window.cordova.callbackSuccess from another thread via V8Task. Each failure replies through
 * callbackError with status NavigateStatus.Unknow and a message.
 */
using GaldaVex.Lib;
using LitJson;
using SQLite;
using System;
using System.Threading;
using Xilium.CefGlue;

namespace GaldaVex.Plugin
{
    public sealed class ReadPlugin : PluginBase
    {
        [Async(true)]
        public void loadAction(PluginTaskInfo info)
        {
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
                    string id;
                    string dbPath, dbPathOld;
                    data = JsonMapper.ToObject(info.Args);
                    bool isDecrypt = true;

                    // The request must be a JSON array whose first element is a string id;
                    // anything else gets an error reply carrying the initial err text.
                    if (data.Count > 0 && data[0].IsString)
                    {
                        err = "args ok";
                        id = data[0].ToString();

                        dbPath = FileSystem.Combine(FileSystem.BooksDBPath, id + ".db");
                        
                        //是否应击新的加密方式
                        if (!IsInsideFolder(FileSystem.BooksDBPath, id + ".db") || !IsInsideFolder(FileSystem.BooksPath, id))
                        {
                            isDecrypt = false;
                            err = "数据库不存在";
                        }
                        else if (!System.IO.File.Exists(dbPath))
                        {
                            isDecrypt = false;
                            if (isDecrypt == false)
                            {
                                //很可能是旧版的文件夹，重新解压
                                string bookPath = FileSystem.Combine(FileSystem.BooksPath, id );

                                // The legacy location is
                                // BooksPath/id/assets/www/content/magazine.db, which is decrypted
                                // into dbPath; if it is missing too, the database-missing message
                                // is sent.
                                dbPathOld = FileSystem.Combine(bookPath, "assets/www/content/magazine.db");
                                if (System.IO.File.Exists(dbPathOld))
                                {
                                    isDecrypt = FileSystem.BookDBDecrypt(dbPathOld, dbPath);
                                    if (!isDecrypt)
                                    {
                                        err = "数据库解密失败";
                                    }
                                }
                                else
                                {
                                    err = "数据库不存在";
                                }
                            }
                        }
                        if (isDecrypt)
                        {
                            // openTime gets the current time as milliseconds since the Unix epoch;
                            // the update is skipped if the connection is null.
                            var cnn = Storage.GetBookDB("0");
                            if (cnn != null)
                            {
                                cnn.Execute("update stackroom set openTime =? where apkId =?", getTimeJS(), id);
                            }
                            // Both sizes stay 0 if the book database cannot be opened or a query
                            // fails.
                            int pptWidth = 0, pptHeight = 0;
                            int v;
                            bool ok;
                            cnn = Storage.openBookDB(null, id);
                            if (cnn != null)
                            {
                                v = cnn.Scalar<int>("select pptWidth from novel", out ok);
                                if (ok)
                                    pptWidth = v;

                                v = cnn.Scalar<int>("select pptHeight from novel", out ok);
                                if (ok)
                                    pptHeight = v;
                            }
                            // The reply goes out from a new thread through V8Task.Execute, which
                            // enters the context itself; this method exits its own entry at the
                            // end without waiting for that thread.
                            new Thread(() =>
                            {
                                V8Task.Execute(info.Context, context =>
                                {
                                    if (context.IsValid)
                                    {
                                        if (context.Enter())
                                        {
                                            // message is an object such as
                                            // {"pptWidth":1024,"pptHeight":768}, and keepCallback
                                            // false ends the callback after this reply.
                                            context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:{2}}});", info.CallbackID, (int)PluginResult.Status.OK, "{\"pptWidth\":" + pptWidth + ",\"pptHeight\":" + pptHeight + "}"), out retval, out exception);
                                            context.Exit();
                                        }
                                    }
                                });
                            }).Start();
                        }
                        else
                        {
                            // err says which step failed: a bad path, a missing database or a
                            // failed decryption.
                            info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)NavigateStatus.Unknow, err), out retval, out exception);
                        }
                    }
                    else
                    {
                        info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)NavigateStatus.Unknow, err), out retval, out exception);
                    }
                }
                catch (Exception e)
                {
                    // The page sees only a generic failure text; the detailed err, the exception
                    // message and the stack trace go to the console.
                    info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, (int)NavigateStatus.Unknow, "操作失败"), out retval, out exception);
                    info.Context.TryEval("console.log('loadAction'," + JSString(err + ", err:" + e.Message + ", StackTrace:\r\n" + e.StackTrace) + ")", out retval, out exception);
                }
                info.Context.Exit();
            }
        }
        /// <summary>
        /// Same check as in DownloadPlugin: true only when name, resolved against the normalised
        /// folder with a trailing separator, stays under it, ignoring case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string name)
        {
            string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                baseFull += System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, name));
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        static string getTimeJS()
        {
            // Milliseconds since 1970-01-01 as a whole number, e.g. 1.5 seconds after the epoch
            // gives "1500".
            return DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds.ToString("0");
        }
    }
}
