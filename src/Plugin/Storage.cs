/*
 * Exposes SQLite databases to page script as a plugin. Open connections live in two static maps,
 * one from native handle to connection and one from a database name or book id to that handle, so
 * openDatabase, openBookDatabase and openBookDB reuse one connection per key, and CloseBookDB
 * removes it. Script gets the handle as a number, or as a length-prefixed string for book
 * databases. The query methods accept either the handle or the key, run one SQL statement and
 * evaluate a script callback with the rows as JSON.
 */
using LitJson;
using System;
using System.Collections.Generic;
 
using System.Data;
using Xilium.CefGlue;
using SQLite;
using GaldaVex.Lib;

namespace GaldaVex.Plugin
{
    /// <summary>
    /// 本地存储插件
    /// </summary>
    public class Storage : PluginBase
    {
        /// <summary>
        /// Keyed by the native SQLite handle, which is also the number handed to script; both maps
        /// are static, so all plugin instances share them.
        /// </summary>
        private static Dictionary<IntPtr, SQLiteConnection> Connections = new Dictionary<IntPtr, SQLiteConnection>();
        /// <summary>
        /// 书本数据库
        /// </summary>
        private static Dictionary<string, IntPtr> Databases = new Dictionary<string, IntPtr>();

        /// <summary>
        /// 生成 JavaScript 字符串字面量
        /// </summary>
        private static string JsString(string s)
        {
            // Serializing a one-element array and trimming the brackets gives an escaped,
            // double-quoted literal: a"b becomes ["a\"b"] and then "a\"b"; null becomes "". Only
            // the outer brackets go, because the JSON starts with [" and ends with "].
            return JsonMapper.ToJson(new[] { s ?? string.Empty }).TrimStart('[').TrimEnd(']');
        }

        public static SQLiteConnection GetBookDB(string bookid)
        {
            // Any exception, such as a null bookid reaching ContainsKey or a handle missing from
            // Connections, is swallowed and reported as null.
            try
            {
                if (Databases.ContainsKey(bookid))
                {
                    return Connections[Databases[bookid]];
                }
            }
            catch { }
            return null;
        }

        public static void CloseBookDB(string bookid)
        {
            try
            {
                // The Connections entry is removed while the Databases entry still exists, because
                // that entry supplies the handle key; both are gone before Close, and an unknown
                // id does nothing.
                if (Databases.ContainsKey(bookid))
                {
                    SQLiteConnection conn = Connections[Databases[bookid]];
                    Connections.Remove(Databases[bookid]);
                    Databases.Remove(bookid);
                    conn.Close();
                    conn.Dispose();
                }
            }
            catch { }
        }

        public static string GetDbFile(string name, string bookid = null)
        {
            // bookid "0" selects content/<name>.db under WWWPath, null or empty selects <name>.db
            // under AppPath, and any other id selects <bookid>.db under BooksDBPath, ignoring
            // name: ("notes", "42") gives 42.db.
            if (bookid == "0")
            {//服务器
                return FileSystem.Combine(FileSystem.WWWPath, "content/" + name + ".db");
            }
            else if (string.IsNullOrEmpty(bookid))
            {
                return FileSystem.Combine(FileSystem.AppPath, name + ".db");
            }
            else
            {
                return FileSystem.Combine(FileSystem.BooksDBPath, bookid + ".db");
            }
        }


        /// <summary>
        /// 打开指定名称的数据库，没有则新建
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static SQLiteConnection openBookDB(string name, string bookid)
        {
            try
            {
                // A connection already registered for bookid is reused; only on a miss is a file
                // opened and registered under both its handle and the id, and any failure yields
                // null.
                SQLiteConnection conn = GetBookDB(bookid);
                if (conn == null)
                {
                    string file = GetDbFile(name, bookid);
                    conn = new SQLiteConnection(file);
                    Connections.Add(conn.Handle, conn);
                    Databases.Add(bookid, conn.Handle);
                }
                return conn;
            }
            catch { }
            return null;
        }


        /// <summary>
        /// 打开数据库
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        [Async(false)]
        public CefV8Value openDatabase(PluginTaskInfo info)
        {
            JsonData arrArgs = JsonMapper.ToObject(info.Args);
            // Needs exactly four arguments and uses only the first, as the name; any other shape
            // returns undefined.
            if (arrArgs.IsArray && arrArgs.Count == 4)
            {
                string name = arrArgs[0].ToString();
                // A name that is already open returns its existing handle instead of opening the
                // file again.
                if (Databases.ContainsKey(name))
                {
                    IntPtr ptr = Databases[name];
                    // The handle leaves as a double; the query methods cast a numeric first
                    // argument back to long to rebuild the handle.
                    return CefV8Value.CreateDouble(ptr.ToInt64());
                }
                // With no book id, GetDbFile places <name>.db under AppPath; errors while opening
                // are not caught here.
                string file = GetDbFile(name);
                SQLiteConnection conn = new SQLiteConnection(file);
                Connections.Add(conn.Handle, conn);
                Databases.Add(name, conn.Handle);
                return CefV8Value.CreateDouble(conn.Handle.ToInt64());
            }
            return CefV8Value.CreateUndefined();
        }

        /// <summary>
        /// 打开书数据库
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        [Async(false)]
        public CefV8Value openBookDatabase(PluginTaskInfo info)
        {
            JsonData arrArgs = JsonMapper.ToObject(info.Args);
            // Needs exactly five arguments: the first is the file name and the fifth the book id,
            // and the middle three are not read.
            if (arrArgs.IsArray && arrArgs.Count == 5)
            {
                string name = arrArgs[0].ToString();
                string bookid = arrArgs[4].ToString();
                // A book id already open, whether from here or from openBookDB, reuses its handle.
                if (Databases.ContainsKey(bookid))
                {
                    // The prefix counts the characters after the first space: for callback id
                    // "Storage1" (8) and handle 12345 (5 digits), len = 5 + 8 + 5 + 1 = 19, and
                    // "S01 Storage1 n12345" is 4 + 8 + 2 + 5 = 19 characters.
                    int len = 5 + info.CallbackID.Length + Databases[bookid].ToInt64().ToString().Length + 1;
                    return CefV8Value.CreateString(string.Format(len + " S01 {0} n{1}", info.CallbackID, Databases[bookid].ToInt64()));
                }
                string file = GetDbFile(name, bookid);
                SQLiteConnection conn = new SQLiteConnection(file);
                Connections.Add(conn.Handle, conn);
                Databases.Add(bookid, conn.Handle);
                // Same length rule, applied to the newly registered handle.
                int len2 = 5 + info.CallbackID.Length + conn.Handle.ToInt64().ToString().Length + 1;
                return CefV8Value.CreateString(string.Format(len2 + " S01 {0} n{1}", info.CallbackID, conn.Handle.ToInt64()));
            }
            return CefV8Value.CreateUndefined();
        }

        /// <summary>
        /// 执行SQL,无返回值
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        [Async(true)]
        public void executeSql(PluginTaskInfo info)
        {
            // With no valid context nothing is reported; otherwise the context is entered once,
            // and each path below ends with Exit so the evaluations run inside it and Enter and
            // Exit stay paired.
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }
            info.Context.Enter();
            CefV8Value value;
            CefV8Exception ex;
            // mess records how far processing got (read data error, args ok, args checked, data
            // ok) and becomes the error text on the shared failure path below.
            string mess = "read data error";
            // bookdb stays null when the database is given by numeric handle; once set, it
            // switches every reply from the cordova callback form to completeQuery or failQuery
            // keyed by queryId.
            string bookdb = null;
            string queryId = "";
            try
            {
                JsonData arrArgs = JsonMapper.ToObject(info.Args);
                if (arrArgs.IsArray && arrArgs.Count == 4)
                {
                    mess = "args ok";
                    IntPtr dbHandle = IntPtr.Zero;
                    string sql = "";
                    if (arrArgs[0] != null)
                    {
                        if (arrArgs[0].IsString)
                        {
                            // bookdb is assigned before the lookup, so an unknown name throws
                            // KeyNotFoundException and is still reported through failQuery.
                            dbHandle = Databases[bookdb = arrArgs[0].ToString()];
                        }
                        else if (arrArgs[0].IsDouble || arrArgs[0].IsInt || arrArgs[0].IsLong)
                        {
                            dbHandle = new IntPtr((long)arrArgs[0]);
                        }
                    }
                    if (arrArgs[1] != null)
                    {
                        if (arrArgs[1].IsString)
                        {
                            sql = arrArgs[1].ToString();
                        }
                        else if (arrArgs[1].IsArray && arrArgs[1].Count > 0)
                        {
                            // An array of SQL uses only its first element; the third argument is
                            // never read.
                            sql = arrArgs[1][0].ToString();
                        }
                    }
                    if (arrArgs[3] != null)
                    {
                        queryId = arrArgs[3].ToString();
                    }

                    // A zero handle, empty SQL, empty query id or a handle not in Connections
                    // sends the fixed parameter-error reply instead.
                    if (dbHandle != IntPtr.Zero && !string.IsNullOrEmpty(sql) && !string.IsNullOrEmpty(queryId) && Connections.ContainsKey(dbHandle))
                    {

                        mess = "args checked";
                        SQLiteConnection conn = Connections[dbHandle];
                        JsonWriter jsonWriter = new JsonWriter();

                        // Handle-addressed calls wrap the rows as {"id":queryId,"data":[...]};
                        // name-addressed calls send the bare array.
                        if (string.IsNullOrEmpty(bookdb))
                        {
                            jsonWriter.WriteObjectStart();
                            jsonWriter.Write(queryId, "id");
                            jsonWriter.WritePropertyName("data");

                        }
                        jsonWriter.WriteArrayStart();
                        DataTable dt = conn.Query(sql);
                        if (dt == null)
                        {
                            // A null table becomes an exception carrying SQLite's last error
                            // message, which the catch below reports with mess "args checked".
                            throw SQLiteException.New(SQLite3.Result.Error, SQLite3.GetErrmsg(conn.Handle));
                        }
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            for (int j = 0; j < dt.Rows.Count; j++)
                            {
                                jsonWriter.WriteObjectStart();
                                for (int i = 0; i < dt.Columns.Count; i++)
                                {
                                    object obj = dt.Rows[j][i];
                                    // Each row becomes one object keyed by column name: DBNull,
                                    // "a" and int 7 in columns note, name, id give
                                    // {"note":null,"name":"a","id":7}. Values of other types, such
                                    // as double or byte[], are skipped, so their keys are absent.
                                    if (obj == null || obj is DBNull)
                                    {
                                        jsonWriter.Write((string)null, dt.Columns[i].ColumnName);
                                    }
                                    else if (obj is string)
                                    {
                                        jsonWriter.Write((string)obj, dt.Columns[i].ColumnName);
                                    }
                                    else if (obj is int)
                                    {
                                        jsonWriter.Write((int)obj, dt.Columns[i].ColumnName);
                                    }
                                    else if (obj is long)
                                    {
                                        jsonWriter.Write((long)obj, dt.Columns[i].ColumnName);
                                    }
                                    else if (obj is float)
                                    {
                                        // Floats are widened to double for the writer.
                                        jsonWriter.Write((double)(float)obj, dt.Columns[i].ColumnName);
                                    }
                                }
                                jsonWriter.WriteObjectEnd();


                            }

                        }
                        jsonWriter.WriteArrayEnd();
                        mess = "data ok";
                        if (string.IsNullOrEmpty(bookdb))
                        {
                            jsonWriter.WriteObjectEnd();
                            // The wrapper object is closed only on this branch, matching where it
                            // was opened; callbackSuccess is keyed by info.CallbackID, not
                            // queryId.
                            info.Context.TryEval(string.Format("window.cordova.callbackSuccess({0},{{status:{1},keepCallback:false,message:{2}}});", JsString(info.CallbackID), (int)PluginResult.Status.OK, jsonWriter.ToString()), out value, out ex);
                        }
                        else
                        {
                            info.Context.TryEval(string.Format("window.cordova.require('cordova/plugin/android/storage').completeQuery({0},{1});", JsString(queryId), jsonWriter.ToString()), out value, out ex);
                        }
                        info.Context.Exit();
                        return;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(bookdb))
                        {
                            info.Context.TryEval(string.Format("window.cordova.callbackError({0},{{status:{1},keepCallback:false,message:{2}}});", JsString(info.CallbackID), (int)NavigateStatus.Unknow, JsString("参数错误")), out value, out ex);
                        }
                        else
                        {
                            // failQuery takes the message first and queryId second, the reverse of
                            // completeQuery.
                            info.Context.TryEval(string.Format("window.cordova.require('cordova/plugin/android/storage').failQuery({0},{1});", JsString("参数错误"), JsString(queryId)), out value, out ex);
                        }
                        info.Context.Exit();
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged to _plugin.txt and then fall through to the shared failure
                // reply.
                Log.log("Storage:Error!" + e.Message + "|message:" + mess + "\r\n", "_plugin.txt");
            }

            // Reached after an exception or when the arguments are not an array of four; mess then
            // names the last stage reached.
            if (string.IsNullOrEmpty(bookdb))
            {
                info.Context.TryEval(string.Format("window.cordova.callbackError({0},{{status:{1},keepCallback:false,message:{2}}});", JsString(info.CallbackID), (int)NavigateStatus.Unknow, JsString(mess)), out value, out ex);
            }
            else
            {
                info.Context.TryEval(string.Format("window.cordova.require('cordova/plugin/android/storage').failQuery({0},{1});", JsString(mess), JsString(queryId)), out value, out ex);
            }
            info.Context.Exit();
        }


    
        /// <summary>
        /// 执行SQL,有异步返回值
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        [Async(true)]
        public void executeSqlExt(PluginTaskInfo info)
        {
            // Parses arguments, queries and converts rows as executeSql does; only the book-form
            // reply goes to window.websql, and failures are logged and reported differently.
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }
            info.Context.Enter();
            CefV8Value value;
            CefV8Exception ex;
            string mess = "read data error";

           
            IntPtr dbHandle = IntPtr.Zero;
            string bookdb = null;
            string sql = "";
            string queryId = "";
            try
            {
                JsonData arrArgs = JsonMapper.ToObject(info.Args);
                if (arrArgs.IsArray && arrArgs.Count == 4)
                {
                    mess = "args ok";
                    if (arrArgs[0] != null)
                    {
                        if (arrArgs[0].IsString)
                        {
                            // As in executeSql, bookdb is set before the lookup, so an unknown
                            // name still takes the websql failure route.
                            dbHandle = Databases[bookdb = arrArgs[0].ToString()];
                        }
                        else if (arrArgs[0].IsDouble || arrArgs[0].IsInt || arrArgs[0].IsLong)
                        {
                            dbHandle = new IntPtr((long)arrArgs[0]);
                        }
                    }
                    if (arrArgs[1] != null)
                    {
                        if (arrArgs[1].IsString)
                        {
                            sql = arrArgs[1].ToString();
                        }
                        else if (arrArgs[1].IsArray && arrArgs[1].Count > 0)
                        {
                            sql = arrArgs[1][0].ToString();
                        }
                    }
                    if (arrArgs[3] != null)
                    {
                        queryId = arrArgs[3].ToString();
                    }

                    if (dbHandle != IntPtr.Zero && !string.IsNullOrEmpty(sql) && !string.IsNullOrEmpty(queryId) && Connections.ContainsKey(dbHandle))
                    {

                        mess = "args checked";
                        SQLiteConnection conn = Connections[dbHandle];


                        JsonWriter jsonWriter = new JsonWriter();
                        if (string.IsNullOrEmpty(bookdb))
                        {
                            jsonWriter.WriteObjectStart();
                            jsonWriter.Write(queryId, "id");
                            jsonWriter.WritePropertyName("data");
                        }
                        jsonWriter.WriteArrayStart();
                        DataTable dt = conn.Query(sql);
                        if (dt == null)
                        {
                            throw SQLiteException.New(SQLite3.Result.Error, SQLite3.GetErrmsg(conn.Handle));
                        }
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            for (int j = 0; j < dt.Rows.Count; j++)
                            {
                                jsonWriter.WriteObjectStart();
                                for (int i = 0; i < dt.Columns.Count; i++)
                                {
                                    object obj = dt.Rows[j][i];
                                    if (obj == null || obj is DBNull)
                                    {
                                        jsonWriter.Write((string)null, dt.Columns[i].ColumnName);
                                    }
                                    else if (obj is string)
                                    {
                                        jsonWriter.Write((string)obj, dt.Columns[i].ColumnName);
                                    }
                                    else if (obj is int)
                                    {
                                        jsonWriter.Write((int)obj, dt.Columns[i].ColumnName);
                                    }
                                    else if (obj is long)
                                    {
                                        jsonWriter.Write((long)obj, dt.Columns[i].ColumnName);
                                    }
                                    else if (obj is float)
                                    {
                                        jsonWriter.Write((double)(float)obj, dt.Columns[i].ColumnName);
                                    }
                                }
                                jsonWriter.WriteObjectEnd();


                            }

                        }
                        jsonWriter.WriteArrayEnd();
                        mess = "data ok";
                        if (string.IsNullOrEmpty(bookdb))
                        {
                            jsonWriter.WriteObjectEnd();
                            info.Context.TryEval(string.Format("window.cordova.callbackSuccess({0},{{status:{1},keepCallback:false,message:{2}}});", JsString(info.CallbackID), (int)PluginResult.Status.OK, jsonWriter.ToString()), out value, out ex);
                        }
                        else
                        {
                            // The book-form result goes to window.websql.completeQuery, queryId
                            // first and the JSON array second.
                            info.Context.TryEval(string.Format("window.websql.completeQuery({0},{1});", JsString(queryId), jsonWriter.ToString()), out value, out ex);
                        }
                        info.Context.Exit();
                        return;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(bookdb))
                        {
                            info.Context.TryEval(string.Format("window.cordova.callbackError({0},{{status:{1},keepCallback:false,message:{2}}});", JsString(info.CallbackID), (int)NavigateStatus.Unknow, JsString("参数错误")), out value, out ex);
                        }
                        else
                        {
                            info.Context.TryEval(string.Format("window.websql.failQuery({0},{1});", JsString("参数错误"), JsString(queryId)), out value, out ex);
                        }
                        info.Context.Exit();
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors go to _err.txt, and the exception text is appended to mess.
                Log.log("Storage:Error!" + e.Message + "|message:" + mess + "\r\n", "_err.txt");
                mess +=". "+ e.Message;
            }
            // Reached only after an exception or when the arguments are not four items; info.Args
            // is inserted unquoted because it is already JSON text.
            info.Context.TryEval(string.Format("console.log({0},{1});", JsString("Storage:Error!" + mess), info.Args), out value, out ex);
           
            // The callbacks here get the fixed parameter-error text instead of mess, so the detail
            // shows only in the console and the log.
            if (string.IsNullOrEmpty(bookdb))
            {
                info.Context.TryEval(string.Format("window.cordova.callbackError({0},{{status:{1},keepCallback:false,message:{2}}});", JsString(info.CallbackID), (int)NavigateStatus.Unknow, JsString("参数错误")), out value, out ex);
            }
            else
            {
                info.Context.TryEval(string.Format("window.websql.failQuery({0},{1});", JsString("参数错误"), JsString(queryId)), out value, out ex);
            }
            info.Context.Exit();
        }
    }
}
