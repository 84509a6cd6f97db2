/*
 * Each test gets its own SQLite connection on a uniquely named temp file, opened in the
 * constructor and then closed and deleted in Dispose. These tests cover table creation seen
 * through sqlite_master, insert, update and delete keyed on the primary key, untyped queries into
 * a DataTable, and the ok flag that Scalar reports.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using SQLite;
using Xunit;

namespace GaldaVex.Tests
{
    public class SQLiteTests : IDisposable
    {
        public class Row
        {
            [PrimaryKey, Indexed, MaxLength(64)]
            public string ID { get; set; }
            public bool IsComplete { get; set; }
            public long TotalBytes { get; set; }
            public DateTime StartTime { get; set; }
            /// <summary>
            /// Ignore keeps HttpFile out of the table's columns.
            /// </summary>
            [Ignore]
            public object HttpFile { get; set; }
        }

        /// <summary>
        /// A Guid in "N" format adds 32 hex digits, so no two test instances share a file.
        /// </summary>
        readonly string path = Path.Combine(Path.GetTempPath(), "sqlitetests-" + Guid.NewGuid().ToString("N") + ".dat");
        readonly SQLiteConnection conn;

        public SQLiteTests()
        {
            conn = new SQLiteConnection(path);
        }

        public void Dispose()
        {
            conn.Close();
            File.Delete(path);
        }

        /// <summary>
        /// The table is looked up under the class name "Row", which CreateTable uses as the table
        /// name, as the test below shows.
        /// </summary>
        int TableCount(out bool ok)
        {
            return conn.Scalar<int>("SELECT COUNT(*) FROM sqlite_master where type='table' and name=?", out ok, typeof(Row).Name);
        }

        [Fact]
        public void CreateTable_IsFoundInSqliteMasterByTypeName()
        {
            bool ok;
            Assert.Equal(0, TableCount(out ok));
            Assert.True(ok);
            conn.CreateTable<Row>();
            Assert.Equal(1, TableCount(out ok));
            Assert.True(ok);
        }

        [Fact]
        public void InsertUpdateDelete_GoByPrimaryKey()
        {
            conn.CreateTable<Row>();
            DateTime start = new DateTime(2020, 1, 2, 3, 4, 5, 6);
            // 5000000000 is above the int range, so it checks that TotalBytes is stored as 64
            // bits; the 6 milliseconds in start check that they survive the round trip.
            Row a = new Row { ID = "a", TotalBytes = 5000000000L, StartTime = start };
            Row b = new Row { ID = "b" };
            conn.Insert(a);
            conn.Insert(b);
            // A second row with ID "a" breaks the primary key and throws.
            Assert.Throws<SQLiteException>(() => conn.Insert(new Row { ID = "a" }));

            a.IsComplete = true;
            // Update and Delete each return the number of rows they changed, here 1.
            Assert.Equal(1, conn.Update(a));
            Assert.Equal(1, conn.Delete<Row>(b));

            Row read = conn.Query<Row>("select * from Row where id=?", "a").Single();
            Assert.True(read.IsComplete);
            Assert.Equal(5000000000L, read.TotalBytes);
            Assert.Equal(start, read.StartTime);
            // "ID" here and "id" above name the same column, since SQLite column names ignore
            // case.
            Assert.Empty(conn.Query<Row>("select * from Row where ID=?", "b"));
        }

        [Fact]
        public void Query_GivesIntLongFloatAndStringCells()
        {
            // Query returns a DataTable: 7 comes back as an int, 5000000000 as a long, 1.5 as a
            // float and the text as a string.
            DataTable dt = conn.Query("select 7 as i, ? as l, 1.5 as f, ? as s", 5000000000L, "书");
            Assert.Equal(new[] { "i", "l", "f", "s" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(7, dt.Rows[0][0]);
            Assert.Equal(5000000000L, dt.Rows[0][1]);
            Assert.Equal(1.5f, dt.Rows[0][2]);
            Assert.Equal("书", dt.Rows[0][3]);
            // A query on a missing table gives null instead of throwing.
            Assert.Null(conn.Query("select * from nosuch"));
        }

        [Fact]
        public void Scalar_OnBadStatement_ReportsNotOk()
        {
            bool ok;
            // The failed statement gives the default 0 and sets ok to false.
            Assert.Equal(0, conn.Scalar<int>("select pptWidth from novel", out ok));
            Assert.False(ok);
        }
    }
}
