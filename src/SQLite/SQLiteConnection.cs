/*
 * Wraps the native sqlite3 library in a small object mapper. SQLite3 holds the raw entry points,
 * plus helpers that copy UTF-16 pointers and blob buffers into managed values. SQLiteConnection
 * owns one native handle. Its query and write methods go through the private Prepare, which
 * compiles the SQL and binds the arguments by position; they then step the statement and finalize
 * it in a finally block, so no statement outlives the call. Reflection over a type's read/write
 * properties supplies the table name, column list and primary key for CreateTable, Insert, Update
 * and Delete. Bind and ReadColumn convert between CLR values and sqlite storage in matching ways.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SQLite
{
    /// <summary>
    /// The calls into the native sqlite3 library that SQLiteConnection uses. Text goes in and out
    /// as UTF-16.
    /// </summary>
    public static class SQLite3
    {
        /// <summary>
        /// Step returns Row while a row is available and Done when finished. The connection's
        /// methods treat every other code from Step as a failure.
        /// </summary>
        public enum Result : int
        {
            OK = 0,
            Error = 1,
            Internal = 2,
            Perm = 3,
            Abort = 4,
            Busy = 5,
            Locked = 6,
            NoMem = 7,
            ReadOnly = 8,
            Interrupt = 9,
            IOError = 10,
            Corrupt = 11,
            NotFound = 12,
            Full = 13,
            CannotOpen = 14,
            Protocol = 15,
            Empty = 16,
            SchemaChanged = 17,
            TooBig = 18,
            Constraint = 19,
            Mismatch = 20,
            Misuse = 21,
            NoLFS = 22,
            Auth = 23,
            Format = 24,
            Range = 25,
            NotADb = 26,
            Notice = 27,
            Warning = 28,
            Row = 100,
            Done = 101
        }

        /// <summary>
        /// Storage classes reported by sqlite3_column_type; ReadCell switches on them, and Null
        /// falls to its default branch.
        /// </summary>
        public enum ColType : int
        {
            Integer = 1,
            Float = 2,
            Text = 3,
            Blob = 4,
            Null = 5
        }

        /// <summary>
        /// Resolved by the runtime's native library loader, so a sqlite3 library must be findable
        /// under this name.
        /// </summary>
        const string LibraryPath = "sqlite3";

        /// <summary>
        /// Tells sqlite to copy bound text before the call returns.
        /// </summary>
        static readonly IntPtr Transient = new IntPtr(-1);

        /// <summary>
        /// Even when it fails, sqlite usually hands back a handle, which the constructor uses to
        /// fetch the message before closing it.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_open16", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result Open([MarshalAs(UnmanagedType.LPWStr)] string filename, out IntPtr db);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_close", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result Close(IntPtr db);

        /// <summary>
        /// numBytes is a byte count, and the tail pointer is not read back, so only the first
        /// statement in sql is compiled.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_prepare16_v2", CallingConvention = CallingConvention.Cdecl)]
        static extern Result Prepare16(IntPtr db, [MarshalAs(UnmanagedType.LPWStr)] string sql, int numBytes, out IntPtr stmt, IntPtr tail);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_step", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result Step(IntPtr stmt);

        /// <summary>
        /// Each compiled statement must be finalized exactly once; the connection's methods do it
        /// in a finally block.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_finalize", CallingConvention = CallingConvention.Cdecl)]
        public static extern Result Finalize(IntPtr stmt);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_changes", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Changes(IntPtr db);

        /// <summary>
        /// Insert reads this right after its Execute to learn the key sqlite chose.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_last_insert_rowid", CallingConvention = CallingConvention.Cdecl)]
        public static extern long LastInsertRowid(IntPtr db);

        /// <summary>
        /// The returned text belongs to sqlite and is overwritten by later calls on the handle, so
        /// GetErrmsg copies it at once.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_errmsg16", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr Errmsg16(IntPtr db);

        /// <summary>
        /// Parameter indices start at 1; Prepare passes i + 1 for the i-th argument.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_bind_null", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BindNull(IntPtr stmt, int index);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_bind_int64", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BindInt64(IntPtr stmt, int index, long val);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_bind_double", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BindDouble(IntPtr stmt, int index, double val);

        /// <summary>
        /// BindText passes Transient so sqlite copies the text, letting the marshalled buffer be
        /// released as soon as the call returns.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_bind_text16", CallingConvention = CallingConvention.Cdecl)]
        static extern int BindText16(IntPtr stmt, int index, [MarshalAs(UnmanagedType.LPWStr)] string val, int numBytes, IntPtr free);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_count", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ColumnCount(IntPtr stmt);

        /// <summary>
        /// Names and text come back as pointers into sqlite's memory, valid only until the next
        /// step or finalize, so the wrappers copy them into managed strings immediately.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_name16", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ColumnName16(IntPtr stmt, int index);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_type", CallingConvention = CallingConvention.Cdecl)]
        public static extern ColType ColumnType(IntPtr stmt, int index);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_int64", CallingConvention = CallingConvention.Cdecl)]
        public static extern long ColumnInt64(IntPtr stmt, int index);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_double", CallingConvention = CallingConvention.Cdecl)]
        public static extern double ColumnDouble(IntPtr stmt, int index);

        /// <summary>
        /// On a NULL value this gives a null pointer, and PtrToStringUni turns that into a null
        /// string.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_text16", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ColumnText16(IntPtr stmt, int index);

        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_blob", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ColumnBlob(IntPtr stmt, int index);

        /// <summary>
        /// The value's size in bytes; ColumnByteArray sizes its buffer from it.
        /// </summary>
        [DllImport(LibraryPath, EntryPoint = "sqlite3_column_bytes", CallingConvention = CallingConvention.Cdecl)]
        static extern int ColumnBytes(IntPtr stmt, int index);

        public static Result Prepare(IntPtr db, string sql, out IntPtr stmt)
        {
            // sqlite wants bytes and each UTF-16 char is two: "select 1" has 8 chars, so 16 bytes
            // are passed.
            return Prepare16(db, sql, sql.Length * 2, out stmt, IntPtr.Zero);
        }

        public static string GetErrmsg(IntPtr db)
        {
            return Marshal.PtrToStringUni(Errmsg16(db));
        }

        public static int BindText(IntPtr stmt, int index, string val)
        {
            // For "abc" 6 bytes are bound. A null val would throw here, which is why Bind sends
            // null to BindNull before reaching strings.
            return BindText16(stmt, index, val, val.Length * 2, Transient);
        }

        public static string ColumnName(IntPtr stmt, int index)
        {
            return Marshal.PtrToStringUni(ColumnName16(stmt, index));
        }

        public static string ColumnString(IntPtr stmt, int index)
        {
            return Marshal.PtrToStringUni(ColumnText16(stmt, index));
        }

        public static byte[] ColumnByteArray(IntPtr stmt, int index)
        {
            // A NULL or zero-length blob gives 0. The copy is then skipped, since sqlite may
            // return no pointer for it, and the result is an empty array rather than null.
            int length = ColumnBytes(stmt, index);
            byte[] result = new byte[length];
            if (length > 0)
            {
                Marshal.Copy(ColumnBlob(stmt, index), result, 0, length);
            }
            return result;
        }
    }

    /// <summary>
    /// A connection to one database file. A class maps to the table named after it: every public
    /// instance property with a getter and a setter that is not [Ignore] is a column. bool is
    /// stored as 0 or 1, DateTime as its ticks, an enum as its integer.
    /// </summary>
    public class SQLiteConnection : IDisposable
    {
        /// <summary>
        /// The native sqlite3 handle. Zero once closed.
        /// </summary>
        public IntPtr Handle { get; private set; }

        /// <summary>
        /// Opens the database file, creating it when it does not exist.
        /// </summary>
        public SQLiteConnection(string databasePath)
        {
            IntPtr handle;
            // The handle is stored even on failure so Close frees what sqlite allocated. The
            // message is read first because closing the handle discards it.
            SQLite3.Result r = SQLite3.Open(databasePath, out handle);
            Handle = handle;
            if (r != SQLite3.Result.OK)
            {
                string message = SQLite3.GetErrmsg(handle);
                Close();
                throw SQLiteException.New(r, string.Format("Could not open database file: {0} ({1})", databasePath, message));
            }
        }

        public void Close()
        {
            // Zeroing Handle makes any later Close or Dispose do nothing.
            if (Handle != IntPtr.Zero)
            {
                SQLite3.Close(Handle);
                Handle = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Runs one statement and returns the number of rows it changed. Throws SQLiteException
        /// when the statement fails.
        /// </summary>
        public int Execute(string sql, params object[] args)
        {
            // A prepare failure throws before the try, so there is then no statement to finalize.
            IntPtr stmt = Prepare(sql, args);
            try
            {
                SQLite3.Result r = SQLite3.Step(stmt);
                // Row counts as success, so a statement that yields rows can go through Execute;
                // only its first step runs.
                if (r != SQLite3.Result.Done && r != SQLite3.Result.Row)
                {
                    throw SQLiteException.New(r, SQLite3.GetErrmsg(Handle));
                }
                // sqlite3_changes reports the most recent insert, update or delete on the
                // connection, so for other statements the number comes from an earlier one.
                return SQLite3.Changes(Handle);
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }

        /// <summary>
        /// A second BeginTransaction before Commit or Rollback makes sqlite fail, and Execute
        /// throws SQLiteException.
        /// </summary>
        public void BeginTransaction()
        {
            Execute("begin transaction");
        }

        public void Commit()
        {
            Execute("commit");
        }

        public void Rollback()
        {
            Execute("rollback");
        }

        /// <summary>
        /// Returns the rows as a table with a column for each result column. A cell is DBNull, an
        /// int (a long when the value does not fit), a float, a string or a byte[]. Returns null
        /// when the statement fails.
        /// </summary>
        public DataTable Query(string sql, params object[] args)
        {
            IntPtr stmt;
            try
            {
                // Prepare failures become a null result here instead of an exception, like a
                // failed step below.
                stmt = Prepare(sql, args);
            }
            catch (SQLiteException)
            {
                return null;
            }
            try
            {
                DataTable table = new DataTable();
                // Column names come from the compiled statement before the first step. Two result
                // columns with the same name make Columns.Add throw, since DataTable needs unique
                // names.
                int count = SQLite3.ColumnCount(stmt);
                for (int i = 0; i < count; i++)
                {
                    // Typed object so each cell keeps the type ReadCell gave it; cells in one
                    // column may differ in type.
                    table.Columns.Add(SQLite3.ColumnName(stmt, i), typeof(object));
                }
                SQLite3.Result r;
                while ((r = SQLite3.Step(stmt)) == SQLite3.Result.Row)
                {
                    object[] cells = new object[count];
                    for (int i = 0; i < count; i++)
                    {
                        cells[i] = ReadCell(stmt, i);
                    }
                    table.Rows.Add(cells);
                }
                // Any other end code means an error; the rows read so far are dropped.
                if (r != SQLite3.Result.Done)
                {
                    return null;
                }
                return table;
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }

        /// <summary>
        /// Returns the first column of the first row as T, or default(T) when there is no row.
        /// ok is false when the statement fails.
        /// </summary>
        public T Scalar<T>(string sql, out bool ok, params object[] args)
        {
            // ok starts false so every early return reports failure. It becomes true only after a
            // step that yields Row or Done.
            ok = false;
            IntPtr stmt;
            try
            {
                stmt = Prepare(sql, args);
            }
            catch (SQLiteException)
            {
                return default(T);
            }
            try
            {
                T value = default(T);
                SQLite3.Result r = SQLite3.Step(stmt);
                if (r == SQLite3.Result.Row)
                {
                    // Only column 0 of the first row is read and no further rows are stepped.
                    // Through ReadColumn, a NULL gives null for string but 0 for numeric types.
                    value = (T)ReadColumn(stmt, 0, typeof(T));
                }
                else if (r != SQLite3.Result.Done)
                {
                    return default(T);
                }
                ok = true;
                return value;
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }

        /// <summary>
        /// Drops ok, so a failed statement and an empty result both give default(T).
        /// </summary>
        public T Scalar<T>(string sql, params object[] args)
        {
            bool ok;
            return Scalar<T>(sql, out ok, args);
        }

        /// <summary>
        /// Reads each row into a new T, setting the property whose name matches the result
        /// column, case ignored. Throws SQLiteException when the statement fails.
        /// </summary>
        public List<T> Query<T>(string sql, params object[] args) where T : new()
        {
            List<PropertyInfo> columns = Columns(typeof(T));
            IntPtr stmt = Prepare(sql, args);
            try
            {
                int count = SQLite3.ColumnCount(stmt);
                PropertyInfo[] targets = new PropertyInfo[count];
                // Columns are matched once per statement, not per row: targets[i] is the property
                // for result column i, or null to skip it. With Book { Id, Title } and "select id,
                // title, cover from Book", id and title map and cover is ignored.
                for (int i = 0; i < count; i++)
                {
                    string name = SQLite3.ColumnName(stmt, i);
                    // The comparison ignores case, so a column "TITLE" fills Title. Properties
                    // with no matching column keep what new T() gave them.
                    targets[i] = columns.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                }
                List<T> list = new List<T>();
                SQLite3.Result r;
                while ((r = SQLite3.Step(stmt)) == SQLite3.Result.Row)
                {
                    T obj = new T();
                    for (int i = 0; i < count; i++)
                    {
                        if (targets[i] != null)
                        {
                            // ReadColumn converts to the property's type, so the stored form must
                            // match what Bind wrote: a DateTime is read as ticks, a bool as
                            // non-zero.
                            targets[i].SetValue(obj, ReadColumn(stmt, i, targets[i].PropertyType), null);
                        }
                    }
                    list.Add(obj);
                }
                // Unlike Query, a failed step throws here, and the rows read so far are discarded.
                if (r != SQLite3.Result.Done)
                {
                    throw SQLiteException.New(r, SQLite3.GetErrmsg(Handle));
                }
                return list;
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }

        /// <summary>
        /// Creates the table for T, when it does not exist, and an index for each [Indexed]
        /// column.
        /// </summary>
        public void CreateTable<T>()
        {
            // The table name is the bare type name, so two classes of the same name in different
            // namespaces share one table.
            string table = typeof(T).Name;
            List<PropertyInfo> columns = Columns(typeof(T));
            // Each column is its quoted name plus SqlType. For example, [PrimaryKey,
            // AutoIncrement] int Id gives "Id" integer primary key autoincrement, which sqlite
            // accepts only on an integer primary key. SqlType throws on an unsupported type before
            // any SQL runs.
            string decls = string.Join(",", columns.Select(p => "\"" + p.Name + "\" " + SqlType(p)
                + (IsPrimaryKey(p) ? " primary key" : "")
                + (IsPrimaryKey(p) && p.IsDefined(typeof(AutoIncrementAttribute), true) ? " autoincrement" : "")));
            // If the table already exists it is kept as is, so added or changed properties do not
            // alter it.
            Execute(string.Format("create table if not exists \"{0}\"({1})", table, decls));
            foreach (PropertyInfo p in columns.Where(c => c.IsDefined(typeof(IndexedAttribute), true)))
            {
                // Indexes are named table_column, e.g. Book_Title. They also use "if not exists",
                // so CreateTable may be called at every start.
                Execute(string.Format("create index if not exists \"{0}_{1}\" on \"{0}\"(\"{1}\")", table, p.Name));
            }
        }

        /// <summary>
        /// Inserts obj as a row of the table named after its type. An [AutoIncrement] key is left
        /// to the database and set on obj afterwards.
        /// </summary>
        public int Insert(object obj)
        {
            Type type = obj.GetType();
            List<PropertyInfo> columns = Columns(type);
            // Only an [AutoIncrement] primary key is left out for the database to assign; any
            // other key is inserted with the value obj holds.
            PropertyInfo auto = columns.FirstOrDefault(p => IsPrimaryKey(p) && p.IsDefined(typeof(AutoIncrementAttribute), true));
            if (auto != null)
            {
                columns.Remove(auto);
            }
            string sql = string.Format("insert into \"{0}\"({1}) values ({2})", type.Name,
                string.Join(",", columns.Select(p => "\"" + p.Name + "\"")),
                string.Join(",", columns.Select(p => "?")));
            // Values are bound in the same order as the column names, one ? each, because both
            // come from the same list.
            int count = Execute(sql, columns.Select(p => p.GetValue(obj, null)).ToArray());
            if (auto != null)
            {
                // LastInsertRowid is a long. ChangeType converts it to the key's type, e.g. int
                // for an int Id, and throws OverflowException if it does not fit.
                auto.SetValue(obj, Convert.ChangeType(SQLite3.LastInsertRowid(Handle), auto.PropertyType), null);
            }
            return count;
        }

        /// <summary>
        /// Writes every column of obj to the row with the same primary key.
        /// </summary>
        public int Update(object obj)
        {
            Type type = obj.GetType();
            List<PropertyInfo> columns = Columns(type);
            // First throws InvalidOperationException when the type has no [PrimaryKey] property;
            // with several, only the first is used.
            PropertyInfo pk = columns.First(IsPrimaryKey);
            columns.Remove(pk);
            // The key is taken out of the set list and bound last for the where clause. For Book {
            // Id, Title, Size } the SQL is update "Book" set "Title" = ?,"Size" = ? where "Id" =
            // ?, with args Title, Size, Id. A key with no row gives 0.
            string sql = string.Format("update \"{0}\" set {1} where \"{2}\" = ?", type.Name,
                string.Join(",", columns.Select(p => "\"" + p.Name + "\" = ?")), pk.Name);
            List<object> args = columns.Select(p => p.GetValue(obj, null)).ToList();
            args.Add(pk.GetValue(obj, null));
            return Execute(sql, args.ToArray());
        }

        /// <summary>
        /// Deletes the row of T with the primary key of obj.
        /// </summary>
        public int Delete<T>(T obj)
        {
            // Table and key come from T, not from obj's runtime type, so a derived object passed
            // as its base type is deleted from the base's table.
            PropertyInfo pk = Columns(typeof(T)).First(IsPrimaryKey);
            return Execute(string.Format("delete from \"{0}\" where \"{1}\" = ?", typeof(T).Name, pk.Name), pk.GetValue(obj, null));
        }

        IntPtr Prepare(string sql, object[] args)
        {
            IntPtr stmt;
            SQLite3.Result r = SQLite3.Prepare(Handle, sql, out stmt);
            if (r != SQLite3.Result.OK)
            {
                throw SQLiteException.New(r, SQLite3.GetErrmsg(Handle));
            }
            // Arguments bind in order, the first to index 1; a null array binds nothing, and a
            // parameter left unbound reads as NULL in sqlite.
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    Bind(stmt, i + 1, args[i]);
                }
            }
            return stmt;
        }

        static void Bind(IntPtr stmt, int index, object value)
        {
            // null and string are checked first, then DateTime (stored as ticks) and float or
            // double. bool, enums and the other primitives go in as 64-bit integers: true binds 1,
            // DayOfWeek.Monday binds 1, and a ulong above long.MaxValue throws OverflowException.
            if (value == null)
            {
                SQLite3.BindNull(stmt, index);
            }
            else if (value is string)
            {
                SQLite3.BindText(stmt, index, (string)value);
            }
            else if (value is DateTime)
            {
                SQLite3.BindInt64(stmt, index, ((DateTime)value).Ticks);
            }
            else if (value is float || value is double)
            {
                SQLite3.BindDouble(stmt, index, Convert.ToDouble(value));
            }
            else if (value is bool || value is Enum || value.GetType().IsPrimitive)
            {
                SQLite3.BindInt64(stmt, index, Convert.ToInt64(value));
            }
            else
            {
                // Types that are not primitive, such as decimal, Guid or byte[], land here and
                // cannot be passed as arguments.
                throw new NotSupportedException("Cannot bind a value of type " + value.GetType());
            }
        }

        static object ReadCell(IntPtr stmt, int index)
        {
            switch (SQLite3.ColumnType(stmt, index))
            {
                case SQLite3.ColType.Integer:
                    long l = SQLite3.ColumnInt64(stmt, index);
                    // 42 comes back as int 42; 3000000000 lies above int.MaxValue and comes back
                    // as a long.
                    if (l >= int.MinValue && l <= int.MaxValue)
                    {
                        return (int)l;
                    }
                    return l;
                case SQLite3.ColType.Float:
                    // The double is narrowed to float, so a stored 0.1 reads back as the float
                    // nearest 0.1.
                    return (float)SQLite3.ColumnDouble(stmt, index);
                case SQLite3.ColType.Text:
                    return SQLite3.ColumnString(stmt, index);
                case SQLite3.ColType.Blob:
                    return SQLite3.ColumnByteArray(stmt, index);
                default:
                    return DBNull.Value;
            }
        }

        static object ReadColumn(IntPtr stmt, int index, Type type)
        {
            // Only string checks for NULL. Other types read NULL as 0 or 0.0, so a NULL bool reads
            // false and a NULL DateTime reads as ticks 0, DateTime.MinValue.
            if (type == typeof(string))
            {
                if (SQLite3.ColumnType(stmt, index) == SQLite3.ColType.Null)
                {
                    return null;
                }
                return SQLite3.ColumnString(stmt, index);
            }
            if (type == typeof(DateTime))
            {
                return new DateTime(SQLite3.ColumnInt64(stmt, index));
            }
            if (type == typeof(bool))
            {
                return SQLite3.ColumnInt64(stmt, index) != 0;
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, SQLite3.ColumnInt64(stmt, index));
            }
            if (type == typeof(float) || type == typeof(double))
            {
                return Convert.ChangeType(SQLite3.ColumnDouble(stmt, index), type);
            }
            // Everything else is read as a 64-bit integer and converted, e.g. to int; a value
            // beyond the target's range throws OverflowException.
            return Convert.ChangeType(SQLite3.ColumnInt64(stmt, index), type);
        }

        static List<PropertyInfo> Columns(Type type)
        {
            // This one filter drives CreateTable, Insert, Update, Delete and Query<T>, so a
            // getter-only or [Ignore] property is never stored or read. Column order is the order
            // reflection returns.
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && !p.IsDefined(typeof(IgnoreAttribute), true))
                .ToList();
        }

        static bool IsPrimaryKey(PropertyInfo p)
        {
            return p.IsDefined(typeof(PrimaryKeyAttribute), true);
        }

        static string SqlType(PropertyInfo p)
        {
            Type type = p.PropertyType;
            if (type == typeof(string))
            {
                // MaxLength(64) gives varchar(64). sqlite treats that as text and does not enforce
                // the length.
                MaxLengthAttribute max = (MaxLengthAttribute)p.GetCustomAttributes(typeof(MaxLengthAttribute), true).FirstOrDefault();
                return max != null ? "varchar(" + max.Value + ")" : "varchar";
            }
            // DateTime shares bigint with long because Bind stores it as ticks.
            if (type == typeof(long) || type == typeof(DateTime))
            {
                return "bigint";
            }
            if (type == typeof(float) || type == typeof(double))
            {
                return "float";
            }
            // bool and enums are integer because Bind writes them as 0/1 and as their numeric
            // value.
            if (type == typeof(int) || type == typeof(bool) || type.IsEnum)
            {
                return "integer";
            }
            // Any other property type, such as byte[] or decimal, stops CreateTable before any SQL
            // runs.
            throw new NotSupportedException("Cannot store a property of type " + type);
        }
    }
}
