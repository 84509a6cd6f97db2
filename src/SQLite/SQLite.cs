#pragma warning disable 1591

#pragma warning disable 649
using System;
using System.Linq.Expressions;
#if USE_CSHARP_SQLITE
using Sqlite3 = Community.CsharpSqlite.Sqlite3;
using Sqlite3DatabaseHandle = Community.CsharpSqlite.Sqlite3.sqlite3;
using Sqlite3BackupHandle = Community.CsharpSqlite.Sqlite3.Sqlite3BackupHandle;
using Sqlite3Statement = Community.CsharpSqlite.Sqlite3.Vdbe;
#elif USE_WP8_NATIVE_SQLITE
using Sqlite3 = Sqlite.Sqlite3;
using Sqlite3DatabaseHandle = Sqlite.Database;
using Sqlite3BackupHandle = Sqlite.Backup;
using Sqlite3Statement = Sqlite.Statement;
#else
using Sqlite3DatabaseHandle = System.IntPtr;
using Sqlite3BackupHandle = System.IntPtr;
using Sqlite3Statement = System.IntPtr;
#endif

namespace SQLite
{
	/// <summary>
	/// Represents an exception in sqlite.
	/// </summary>
	public class SQLiteException : Exception
	{
		public SQLite3.Result Result { get; private set; }

		protected SQLiteException (SQLite3.Result r,string message) : base(message)
		{
			Result = r;
		}

		public static SQLiteException New (SQLite3.Result r, string message)
		{
			return new SQLiteException (r, message);
		}
	}

    #region attributes
	/// <summary>
	/// Marks a property as a primary key
	/// </summary>
	public class PrimaryKeyAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks a property as primary key that can be automatically
	/// incremented. It must be an integer.
	/// </summary>
	public class AutoIncrementAttribute : Attribute
	{
	}

	/// <summary>
	/// Specifies that a property is indexed. If it is a string, it
	/// can also specify the maximum length using <see cref="MaxLengthAttribute"/>,
	/// as well as a collation using <see cref="CollationAttribute"/>.
	/// </summary>
	public class IndexedAttribute : Attribute
	{
	}

	/// <summary>
	/// Ignores the associated property. It will not be considered when
	/// any database operations are performed.
	/// </summary>
	public class IgnoreAttribute : Attribute
	{
	}

	/// <summary>
	/// Specifies the maximum length for a specified property. May only
	/// be used for properties of strings.
	/// </summary>
	public class MaxLengthAttribute : Attribute
	{
		public int Value { get; private set; }

		public MaxLengthAttribute (int length)
		{
			Value = length;
		}
	}

	/// <summary>
	/// Specifies the collation method being used. May only be used
	/// for properties of strings.
	/// </summary>
	public class CollationAttribute : Attribute
	{
		public string Value { get; private set; }

		public CollationAttribute (string collation)
		{
			Value = collation;
		}
	}
    #endregion
}
