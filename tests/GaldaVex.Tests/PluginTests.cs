using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GaldaVex.Lib;
using GaldaVex.Plugin;
using SQLite;
using Xilium.CefGlue;
using Xunit;
using DM = GaldaVex.Lib.DownloadManager;
using Network = GaldaVex.Lib.NetworkStatus;

namespace GaldaVex.Tests
{
    /// <summary>
    /// Shares the running program with PageApiTests, so tests of the two classes never run at the
    /// same time.
    /// </summary>
    [Collection("program")]
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Static because xUnit makes a new instance for each test; a per-instance counter would
        /// repeat callback ids across tests.
        /// </summary>
        private static int calls;
        private readonly ProgramFixture program;
        private readonly List<string> made = new List<string>();
        private CefV8Context page;
        private string cb;
        /// <summary>
        /// Count of the page's executed scripts just before the last call; Reply looks only after
        /// it.
        /// </summary>
        private int from;

        public PluginTests(ProgramFixture program)
        {
            this.program = program;
        }

        public void Dispose()
        {
            // Closes the book databases these tests may leave cached, so their files can be
            // deleted below.
            foreach (var id in new[] { "0", "pt", "sb1", "rd1", "de1" })
            {
                Storage.CloseBookDB(id);
            }
            foreach (var path in made)
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                // A path may be a folder or a file; File.Delete does not throw for a path that
                // does not exist.
                File.Delete(path);
            }
            // Back to the store page, which the program's other tests expect in the main window.
            program.Open("http://www.quatarex.com/");
        }

        private string Made(string path)
        {
            made.Add(path);
            return path;
        }

        private string Folder(string path)
        {
            return Directory.CreateDirectory(Made(path)).FullName;
        }

        private static string Books(string name)
        {
            return Path.Combine(FileSystem.BooksPath, name);
        }

        private static string Content(string name)
        {
            return Path.Combine(Directory.CreateDirectory(Path.Combine(FileSystem.WWWPath, "content")).FullName, name);
        }

        private static string BookDB(string id)
        {
            return Path.Combine(FileSystem.BooksDBPath, id + ".db");
        }

        private static string Until(string id, string state)
        {
            // Gives the id once DM.get's JSON contains the state text, so Assert.NotNull checks
            // that the state was reached.
            return ProgramFixture.Wait(() => DM.get(id).Contains(state) ? id : null);
        }

        private void Page(string book = null)
        {
            // A page of the web version, or of a book: only the program's own pages get the bridge.
            var url = "xxt://www/plugins.html";
            var file = Made(Path.Combine(Directory.CreateDirectory(FileSystem.WWWPath).FullName, "plugins.html"));
            if (book != null)
            {
                url = "xxt://book/" + book + "/index.html";
                // A book page lives in the book's own folder, which is registered for deletion.
                file = Path.Combine(Folder(Books(book)), "index.html");
            }
            File.WriteAllText(file, "<html></html>");
            page = program.Open(url);
        }

        // As a book page calls a plugin: prompt(args, "gap:[service,action,callbackId]"), or external.CordovaExec.
        private CefV8Value Call(string service, string action, string args, bool exec = false)
        {
            // The trailing "x" keeps "c1x" from matching inside "c12x" when Reply searches for the
            // id.
            cb = "c" + ++calls + "x";
            from = page.ExecutedScripts.Count;
            // CordovaExec returns its result directly; prompt takes the arguments as the message
            // and the service, action and callback id as the default text.
            return exec ? ProgramFixture.Call(page, "external.CordovaExec", cb, service, action, args)
                : ProgramFixture.Call(page, "prompt", args, "gap:[\"" + service + "\",\"" + action + "\",\"" + cb + "\"]");
        }

        private string Reply(string expect = null)
        {
            var key = expect ?? cb;
            // Copied to a local so the search keeps the start of this call's scripts.
            var skip = from;
            // The first script run after the call that contains the key, the callback id unless
            // another key is given.
            return ProgramFixture.Wait(() => page.ExecutedScripts.Skip(skip).FirstOrDefault(s => s.Contains(key)));
        }

        private string Send(string service, string action, string args, string expect = null)
        {
            Call(service, action, args);
            return Reply(expect);
        }

        private static string PluginLog()
        {
            lock (typeof(Log))
            {
                // The log is _plugin.txt in the working directory; before anything is logged it
                // counts as empty.
                return File.Exists("_plugin.txt") ? File.ReadAllText("_plugin.txt") : "";
            }
        }

        private static string Book(string id, string url = "http://books.test/none.ebook")
        {
            // The book object is a string inside a JSON array, so it is encoded twice, as
            // ["{\"id\":...}"].
            return LitJson.JsonMapper.ToJson(new[] { "{\"id\":\"" + id + "\",\"url\":\"" + url + "\",\"novelTitle\":\"书\",\"type\":1,\"intro\":\"i\"}" });
        }

        private string Success(string message)
        {
            // The exact script of a one-off success reply for the last call's callback id.
            return "window.cordova.callbackSuccess('" + cb + "',{status:1,keepCallback:false,message:" + message + "});";
        }

        private static string Task(string url)
        {
            return "{\"url\":\"" + url + "\",\"title\":\"course\"}";
        }

        // A book database (novel: 1024×768) enciphered as in a package.
        private static byte[] Magazine()
        {
            // A real SQLite file holding the novel table with a 1024 by 768 page.
            var file = Path.GetTempFileName();
            using (var db = new SQLiteConnection(file))
            {
                db.Execute("create table novel(pptWidth int, pptHeight int)");
                db.Execute("insert into novel values(1024, 768)");
            }
            // Every byte is XORed with 0x5A, the same single-byte key LibTests decrypts with.
            var data = File.ReadAllBytes(file).Select(b => (byte)(b ^ 0x5A)).ToArray();
            File.Delete(file);
            return data;
        }

        private string Package(string path)
        {
            var magazine = Magazine();
            // The database goes in at the path inside the package where the unpacking code and
            // LibTests look for it.
            using (var zip = new ZipArchive(File.Create(Made(path)), ZipArchiveMode.Create))
            using (var s = zip.CreateEntry("assets/www/content/magazine.db").Open())
            {
                s.Write(magazine, 0, magazine.Length);
            }
            return path;
        }

        // The shelf: database "0" with its Stackroom table.
        private SQLiteConnection Shelf()
        {
            Made(Content("plugins.db"));
            // Any cached connection for "0" is closed so openBookDB opens the new plugins.db file.
            Storage.CloseBookDB("0");
            var db = Storage.openBookDB("plugins", "0");
            // The columns have no types; the tests only write apkId and theTitle and count rows.
            db.Execute("create table Stackroom(apkId, theTitle, download, type, intro, downloadTime, isDownload, pathType, openTime)");
            return db;
        }

        private sealed class Recorder : CefV8Handler
        {
            /// <summary>
            /// Volatile because CEF writes Args on its thread while the test polls it.
            /// </summary>
            public volatile CefV8Value[] Args;
            protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
            {
                Args = arguments;
                returnValue = null;
                exception = null;
                return true;
            }
        }

        // A page script that makes two plugin calls in one turn.
        private sealed class Turn : CefV8Handler
        {
            public Func<CefV8Value> Run;
            protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
            {
                // Run executes inside the page's V8 callback, so the calls it makes are issued
                // within one turn of the page.
                returnValue = Run();
                exception = null;
                return true;
            }
        }

        [Fact]
        public void BookPageOpensItsOwnDatabaseAndQueriesIt()
        {
            using (var db = new SQLiteConnection(Made(BookDB("sb1"))))
            {
                db.Execute("create table t(a int)");
                db.Execute("insert into t values(7)");
            }
            Page("sb1");
            // openDatabase arguments in the page's order: name, version, display name and size.
            var open = "[\"magazine\",\"1.0\",\"m\",1048576]";
            var reply = Call("Storage", "openDatabase", open).GetStringValue();
            // The book's cached connection handle, written as " n" plus its number.
            var handle = " n" + Storage.GetBookDB("sb1").Handle.ToInt64();
            var message = "S01 " + cb + handle;
            // The prompt reply is length-prefixed: for callback "c3x" and handle 1234 the message
            // "S01 c3x n1234" has 13 characters, so the reply is "13 S01 c3x n1234".
            Assert.Equal(message.Length + " " + message, reply);
            // Opening again gives the same handle, so the page reuses the cached connection.
            Assert.EndsWith(handle, Call("Storage", "openDatabase", open).GetStringValue());
            Assert.Contains("storage').completeQuery(\"q1\",[{\"a\":7}])", Send("Storage", "executeSql", "[\"select a from t\",[],\"q1\"]", "\"q1\""));
            // executeSqlExt takes an array of statements and answers through window.websql instead
            // of the storage plugin.
            Assert.Contains("window.websql.completeQuery(\"q2\",[{\"a\":7}])", Send("Storage", "executeSqlExt", "[[\"select a from t\"],[],\"q2\"]", "\"q2\""));
            Assert.Contains("storage').failQuery(\"args checked\",\"q3\")", Send("Storage", "executeSql", "[\"select b from t\",[],\"q3\"]", "\"q3\""));
            // A plain string where executeSqlExt expects the array is answered with failQuery.
            Assert.StartsWith("window.websql.failQuery(", Send("Storage", "executeSqlExt", "[\"select b from t\",[],\"q4\"]", "window.websql"));
        }

        [Fact]
        public void CordovaExecOpensADatabaseByNameAndRunsSqlOnItsHandle()
        {
            Made(FileSystem.CombineAppPath("pt.db"));
            Page();
            var open = "[\"pt\",\"1\",\"pt\",1024]";
            var handle = Call("Storage", "openDatabase", open, true).GetDoubleValue();
            // The handle is returned as a number, the same on a second open of the same name.
            Assert.Equal(handle, Call("Storage", "openDatabase", open, true).GetDoubleValue());
            // Through CordovaExec the handle is the first SQL argument, before the statement,
            // parameters and query id.
            Call("Storage", "executeSql", "[" + (long)handle + ",\"select 7 as a\",[],\"q\"]", true);
            Assert.Contains("callbackSuccess(\"" + cb + "\",{status:1,keepCallback:false,message:{\"id\":\"q\",\"data\":[{\"a\":7}]}})", Reply());
            // Handle 1 names no open database, so the reply is an error with status 9.
            Call("Storage", "executeSql", "[1,\"select 7 as a\",[],\"q\"]", true);
            Assert.Contains("callbackError(\"" + cb + "\",{status:9", Reply());
            var turn = new Turn { Run = () => { Call("Storage", "executeSql", "[" + (long)handle + ",\"select 7 as a\",[],\"q\"]", true); return Call("Storage", "openDatabase", open, true); } };
            page.GetGlobal().SetValue("turn", CefV8Value.CreateFunction("turn", turn), CefV8PropertyAttribute.None);
            // A query still pending from the same turn must not change what openDatabase returns.
            Assert.Equal(handle, ProgramFixture.Call(page, "turn").GetDoubleValue());
        }

        [Fact]
        public void AppShowReachesTheWindowAndBreaksNothing()
        {
            Page();
            var logged = PluginLog().Length;
            // show returns nothing to the page; the wait lets its effect on the window happen
            // before the log is read.
            Assert.True(Call("App", "show", "[]").IsUndefined);
            Assert.True(program.Browser.WaitForLoad(5000));
            // "*-*" marks the log lines for unknown services and actions, as the last test
            // asserts.
            Assert.DoesNotContain("*-*", PluginLog().Substring(logged));
        }

        [Fact]
        public void DeviceInfoAnswersThroughTheCordovaCallback()
        {
            Page();
            var answer = new Recorder();
            var cordova = CefV8Value.CreateObject(null);
            // The page's cordova object is replaced by one whose callbackSuccess records its
            // arguments, so the reply is seen as a call.
            cordova.SetValue("callbackSuccess", CefV8Value.CreateFunction("callbackSuccess", answer), CefV8PropertyAttribute.None);
            page.GetGlobal().SetValue("cordova", cordova, CefV8PropertyAttribute.None);
            Call("Device", "getDeviceInfo", "[]");
            var args = ProgramFixture.Wait(() => answer.Args);
            Assert.Equal(cb, args[0].GetStringValue());
            Assert.Equal("1.8", args[1].GetValue("message").GetValue("cordova").GetStringValue());
        }

        [Fact]
        public void InAppBrowserOpensAWindowAtTheUrl()
        {
            var url = "http://plugins.test/inapp.html";
            program.Server.Add(url, "<html><head><title>inapp</title></head></html>");
            Page();
            Call("InAppBrowser", "open", "[\"" + url + "\"]");
            // The new window's caption is the URL it was asked to open.
            var window = ProgramFixture.Wait(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == url));
            Assert.True(ProgramFixture.Wait(() => program.Server.Asked(url)));
            window.Invoke(new Action(window.Close));
        }

        [Fact]
        public void ConnectionInfoIsSentAndThenEachChange()
        {
            Page();
            var now = Network.IsAvailable;
            // The first answer keeps the callback, with "ethernet" or "none" by the current
            // availability.
            Assert.Contains("keepCallback:true,message:'" + (now ? "ethernet" : "none") + "'", Send("NetworkStatus", "getConnectionInfo", "[]"));
            // Reset so Reply sees only the script for the change raised below.
            from = page.ExecutedScripts.Count;
            var changed = (Delegate)typeof(Network).GetField("AvailabilityChanged", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Raises the private static AvailabilityChanged event with the opposite state; the
            // answer goes to the callback id of the first call.
            changed.DynamicInvoke(null, new Network.NetworkStatusChangedArgs(!now));
            Assert.Contains("'" + cb + "',{status:1,keepCallback:true,message:'" + (now ? "none" : "ethernet") + "'", Reply());
        }

        [Fact]
        public void AddedDownloadIsFetchedAndListed()
        {
            var url = "http://dm.test/add.ebook";
            // A download's id is the SHA1 of its URL, so the test knows it before the reply.
            var id = DM.SHA1(url);
            program.Server.Add(url, new byte[2000]);
            Page();
            try
            {
                var reply = Send("DownloadManager", "add", Task(url));
                Assert.Contains("callbackSuccess('" + cb + "',{status:1,keepCallback:false,message:{\"id\":\"" + id + "\"", reply);
                Assert.NotNull(Until(id, "\"complete\":true"));
                // The finished file is saved in the books folder as the id plus ".ebook".
                Assert.Equal(2000, new FileInfo(Books(id + ".ebook")).Length);
                Assert.Contains("\"complete\":true", Send("DownloadManager", "get", "\"" + id + "\""));
                Assert.Contains("\"id\":\"" + id + "\"", Send("DownloadManager", "getList", "[]"));
            }
            finally
            {
                // Removed in finally so a failed test does not hold one of the limited task slots.
                DM.remove(id);
            }
        }

        [Fact]
        public void PausedDownloadsResumeOnStart()
        {
            // Nothing is served at these URLs, so both end in error before the pause checks.
            var a = DM.add("a", "http://dm.test/pause-a.ebook");
            var b = DM.add("b", "http://dm.test/pause-b.ebook");
            try
            {
                Assert.NotNull(Until(a, "\"error\":true") + Until(b, "\"error\":true"));
                Page();
                Assert.Contains("callbackSuccess", Send("DownloadManager", "pause", "\"" + a + "\""));
                Assert.Contains("\"pause\":true", DM.get(a));
                Assert.Contains("\"pause\":false", DM.get(b));
                // An empty array pauses every task, including the one not paused yet.
                Assert.Contains("callbackSuccess", Send("DownloadManager", "pause", "[]"));
                Assert.Contains("\"pause\":true", DM.get(b));
                // Served only now, so the start can finish the paused download.
                program.Server.Add("http://dm.test/pause-a.ebook", new byte[1500]);
                Assert.Contains("callbackSuccess", Send("DownloadManager", "start", "\"" + a + "\""));
                Assert.NotNull(Until(a, "\"complete\":true"));
            }
            finally
            {
                DM.remove(a);
                DM.remove(b);
            }
        }

        [Fact]
        public void RemovedDownloadLeavesTheListAndItsFile()
        {
            program.Server.Add("http://dm.test/remove.ebook", new byte[100]);
            var id = DM.add("r", "http://dm.test/remove.ebook");
            Assert.NotNull(Until(id, "\"complete\":true"));
            Page();
            Assert.Contains("callbackSuccess", Send("DownloadManager", "remove", "\"" + id + "\""));
            Assert.False(File.Exists(Books(id + ".ebook")));
            // The id also leaves the list DM.getList returns.
            Assert.DoesNotContain(id, DM.getList());
        }

        [Fact]
        public void AddRefusesAQueuedUrlAndASixthTask()
        {
            Page();
            var ids = new List<string>();
            try
            {
                // Fills the list with new tasks until it holds DM.MAX_TASKS, counting any already
                // there.
                for (var i = 0; LitJson.JsonMapper.ToObject(DM.getList()).Count < DM.MAX_TASKS; i++)
                {
                    var url = "http://dm.test/full-" + i + ".ebook";
                    Assert.Contains("callbackSuccess", Send("DownloadManager", "add", Task(url)));
                    ids.Add(DM.SHA1(url));
                }
                // A URL already queued is refused with an alert, not with a callback.
                Assert.NotNull(Send("DownloadManager", "add", Task("http://dm.test/full-0.ebook"), "alert(\"下载任务已存在\")"));
                // One task more than the limit is refused with its own alert.
                Assert.NotNull(Send("DownloadManager", "add", Task("http://dm.test/full-x.ebook"), "alert(\"下载任务不能超过5个\")"));
            }
            finally
            {
                ids.ForEach(DM.remove);
            }
        }

        [Fact]
        public void RemovedRestartKeepsItsPartialFileUntilItStops()
        {
            var url = "http://dm.test/restart.ebook";
            var id = DM.add("s", url);
            var partial = Books(id + ".ebook.partial");
            // The first attempt fails since nothing is served yet; the partial file's name follows
            // the id.
            Assert.NotNull(Until(id, "\"error\":true"));
            program.Server.Add(url, new byte[3000], 1000);
            DM.start(id);
            // Removal comes once 1000 of the 3000 bytes are reported.
            Assert.NotNull(Until(id, "\"downloaded\":1000"));
            DM.remove(id);
            // While the transfer is still held the partial file must stay for at least a second.
            Assert.False(ProgramFixture.Wait(() => !File.Exists(partial), 1000));
            program.Server.Release();
            // Once Server.Release lets the transfer stop, the partial file is deleted.
            Assert.True(ProgramFixture.Wait(() => !File.Exists(partial)));
        }

        [Fact]
        public void ResumeAsksForTheRestOfAPartialOver2GB()
        {
            var url = "http://dm.test/big.ebook";
            var id = DM.SHA1(url);
            using (var f = File.Create(Path.Combine(Directory.CreateDirectory(FileSystem.BooksPath).FullName, id + ".ebook.partial")))
            {
                // 2147483748 is 2^31 (2147483648) plus 100, past the largest int, so the resume
                // offset only fits in 64 bits.
                f.SetLength(2147483748);
            }
            DM.add("b", url);
            try
            {
                Assert.NotNull(Until(id, "\"error\":true"));
                // The resumed request must ask for the bytes from the partial file's full length
                // on.
                Assert.True(program.Server.Asked(url, "bytes=2147483748-"));
            }
            finally
            {
                DM.remove(id);
            }
        }

        [Fact]
        public void ResumeStartsOverWhenTheServerIgnoresRange()
        {
            // Bytes count 0 to 255 over and over, so appending the whole file to the partial one
            // would not match data.
            var data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            var url = DownloadsTests.WholeFileServer(data, new System.Threading.ManualResetEvent(true));
            var id = DM.SHA1(url);
            Directory.CreateDirectory(FileSystem.BooksPath);
            // The partial file holds the first 1000 bytes, as a download cut short would.
            File.WriteAllBytes(Books(id + ".ebook.partial"), data.Take(1000).ToArray());
            DM.add("w", url);
            try
            {
                Assert.NotNull(Until(id, "\"complete\":true"));
                // The result must be the full 3000 bytes, not the partial 1000 plus the whole
                // file.
                Assert.Equal(data, File.ReadAllBytes(Books(id + ".ebook")));
            }
            finally
            {
                DM.remove(id);
            }
        }

        [Theory]
        [InlineData("DownloadPlugin", "dp1")]
        [InlineData("Downloads", "dl1")]
        public void BookPackageDownloadsWithProgress(string service, string id)
        {
            var url = "http://books.test/" + id + ".ebook";
            program.Server.Add(url, new byte[3000]);
            var file = Made(Books(id + ".ebook"));
            Page();
            // Progress answers keep the callback; the test waits for the one at 100.
            Assert.Contains("keepCallback:true,message:{\"progress\":100,", Send(service, "download", Book(id, url), "\"progress\":100"));
            Assert.Equal(3000, new FileInfo(file).Length);
        }

        [Fact]
        public void XxtebookPauseStopsTheBookDownloads()
        {
            Page();
            Call("DownloadPlugin", "download", Book("xp1", "http://books.test/missing.ebook"));
            // The download of a missing file is let run before the pause.
            Assert.True(program.Browser.WaitForLoad(5000));
            Assert.Contains("keepCallback:false,message:4}", Send("XxtebookManager", "pause", "[]"));
            using (var dm = new SQLiteConnection(FileSystem.CombineDataPath("dm.dat")))
            {
                // Pausing marks the book's task row in dm.dat as canceled; the row is then deleted
                // so later runs do not see it.
                Assert.Equal(1, dm.Scalar<int>("select IsCanceled from DownloadTask where ID=?", "xp1"));
                dm.Execute("delete from DownloadTask where ID=?", "xp1");
            }
        }

        [Theory]
        [InlineData(true, "callbackSuccess")]
        [InlineData(false, "message:'源数据库丢失'")]
        public void StartupAnswersWhetherTheSourceDatabaseIsThere(bool present, string answer)
        {
            // Registered in both cases; only with present is the file written, empty.
            var db = Made(Content("xxtebook.db"));
            if (present)
            {
                File.WriteAllText(db, "");
            }
            Page();
            Assert.Contains(answer, Send("XxtebookInit", "startup", "[]"));
        }

        [Fact]
        public void GetChapterAnswersTheChapter()
        {
            Page();
            var reply = Send("XxtebookInit", "getChapter", "[12]");
            Assert.Equal(Success("'内容12'"), reply);
            reply = Send("XxtebookInit", "getChapter", "[12.0]");
            // A fractional form of the same number gives the same chapter.
            Assert.Equal(Success("'内容12'"), reply);
        }

        [Fact]
        public void AssetOfABookIsReadFromItsSvg()
        {
            var folder = Folder(Books("ra1"));
            File.WriteAllText(Path.Combine(folder, "p.svg"), "<?xml version=\"1.0\"?>\n<svg a='1'>\n</svg>");
            Page();
            // The path under /android_asset/book/ reads from the book's folder; the XML
            // declaration is dropped, line breaks come back as \r\n and quotes are escaped for the
            // single-quoted script string.
            Assert.Contains("status:1,keepCallback:false,message:'<svg a=\\'1\\'>\\r\\n</svg>'", Send("ReadAssetsFile", "readAssetsFileAction", "\"/android_asset/book/ra1/p.svg\""));
            File.WriteAllText(Path.Combine(folder, "p.txt"), "a\nb");
            Assert.Contains("status:1,keepCallback:false,message:'a\\r\\nb'", Send("ReadAssetsFile", "readAssetsFileAction", "\"/android_asset/book/ra1/p.txt\""));
        }

        [Fact]
        public void UnzipUnpacksTheBookDecryptsItsDatabaseAndShelvesIt()
        {
            var shelf = Shelf();
            var ebook = Package(Books("uz1.ebook"));
            var folder = Made(Books("uz1"));
            var db = Made(BookDB("uz1"));
            Page();
            // The book JSON gives the id and title; the package uz1.ebook is found by the id in
            // the books folder.
            var reply = Send("UnzipPlugin", "storageAction", Book("uz1"));
            Assert.Equal(Success("'uz1'"), reply);
            Assert.True(File.Exists(FileSystem.Combine(folder, "assets/www/content/magazine.db")));
            // The unpacked database is decrypted into the book's database file, which starts with
            // the SQLite header.
            Assert.Equal("SQLite format 3", new string(File.ReadAllBytes(db).Take(15).Select(b => (char)b).ToArray()));
            Assert.Equal("书", shelf.Scalar<string>("select theTitle from Stackroom where apkId=?", "uz1"));
            // The package is deleted once unpacked.
            Assert.False(File.Exists(ebook));
        }

        [Fact]
        public void UnzipRefusesABookAlreadyOnTheShelf()
        {
            Shelf().Execute("insert into Stackroom(apkId) values(?)", "uz2");
            var ebook = Package(Books("uz2.ebook"));
            var folder = Made(Books("uz2"));
            Page();
            // A book whose id is on the shelf is refused before unpacking, so the folder is not
            // made and the package stays.
            Assert.Contains("message:'已存在'", Send("UnzipPlugin", "storageAction", Book("uz2")));
            Assert.False(Directory.Exists(folder));
            Assert.True(File.Exists(ebook));
        }

        [Fact]
        public void UnzipShelvesABookOnceWhenAskedTwiceAtOnce()
        {
            var shelf = Shelf();
            Package(Books("uz3.ebook"));
            Made(Books("uz3"));
            Made(BookDB("uz3"));
            Page();
            // The first call is not waited for, so the second arrives while it runs.
            Call("UnzipPlugin", "storageAction", Book("uz3"));
            var first = cb;
            Assert.Contains("message:'已存在'", Send("UnzipPlugin", "storageAction", Book("uz3")));
            // Reset to the start so the first call's reply is found even if it ran before the
            // second call.
            from = 0;
            Assert.Contains("callbackSuccess('" + first + "'", Reply(first));
            // Exactly one shelf row, though the book was asked for twice.
            Assert.Equal(1, shelf.Scalar<int>("select count(*) from Stackroom where apkId=?", "uz3"));
        }

        [Fact]
        public void ReadDecryptsAnUnpackedBooksDatabaseAndGivesItsPageSize()
        {
            var content = Directory.CreateDirectory(Path.Combine(Made(Books("rd1")), "assets", "www", "content")).FullName;
            // An unpacked book with its enciphered database, and no decrypted copy yet.
            File.WriteAllBytes(Path.Combine(content, "magazine.db"), Magazine());
            Made(BookDB("rd1"));
            Page();
            // loadAction decrypts into the book's database path, registered above, and answers the
            // novel's page size.
            Assert.Contains("status:1,keepCallback:false,message:{\"pptWidth\":1024,\"pptHeight\":768}", Send("ReadPlugin", "loadAction", "[\"rd1\"]"));
        }

        [Fact]
        public void DeleteRemovesTheBooksRowFolderAndDatabase()
        {
            var shelf = Shelf();
            shelf.Execute("insert into Stackroom(apkId) values(?)", "de1");
            var folder = Folder(Books("de1"));
            File.WriteAllText(Path.Combine(folder, "index.html"), "");
            var db = Made(BookDB("de1"));
            // The book's database is opened and cached, so the delete has to close it too.
            Storage.openBookDB(null, "de1");
            Page();
            var reply = Send("DeletePlugin", "deleteAction", "[\"de1\"]");
            Assert.Equal(Success("'de1'"), reply);
            Assert.False(Directory.Exists(folder));
            Assert.False(File.Exists(db));
            // No cached connection is left for the book.
            Assert.Null(Storage.GetBookDB("de1"));
            Assert.Equal(0, shelf.Scalar<int>("select count(*) from Stackroom where apkId=?", "de1"));
        }

        [Theory]
        [InlineData("DeletePlugin", "deleteAction", "[\"../pc\"]", "message:'删除失败'")]
        [InlineData("ReadPlugin", "loadAction", "[\"../pc\"]", "message:'数据库不存在'")]
        [InlineData("UnzipPlugin", "storageAction", null, "message:'解压失败'")]
        [InlineData("DownloadPlugin", "download", null, "console.log('download',\"invalid id")]
        public void BookIdsThatLeaveTheirFoldersAreRefused(string service, string action, string args, string refused)
        {
            Shelf();
            Directory.CreateDirectory(FileSystem.BooksPath);
            // A folder pc, with pc.db and pc.ebook, placed where the id "../pc" could reach out of
            // the books folder.
            var keep = Folder(FileSystem.CombineDataPath("pc"));
            File.WriteAllText(Path.Combine(keep, "keep.txt"), "");
            File.WriteAllText(Made(FileSystem.CombineDataPath("pc.db")), "");
            var ebook = Package(FileSystem.CombineDataPath("pc.ebook"));
            Page();
            // Null args stand for the book JSON with the id "../pc"; each plugin must answer with
            // its refusal.
            Assert.NotNull(Send(service, action, args ?? Book("../pc"), refused));
            Assert.True(File.Exists(Path.Combine(keep, "keep.txt")));
            // The folder's file and the package are both still there after the refusal.
            Assert.True(File.Exists(ebook));
        }

        [Theory]
        [InlineData("NoSuchPlugin", "show", "*-*Unsupport Service:NoSuchPlugin:show,")]
        [InlineData("App", "noSuchAction", "*-*Unsupport Action:App:noSuchAction,")]
        public void UnknownServiceOrActionIsOnlyLogged(string service, string action, string logged)
        {
            Page();
            var before = PluginLog().Length;
            // An unknown service or action returns nothing to the page.
            Assert.True(Call(service, action, "[]").IsUndefined);
            Assert.True(program.Browser.WaitForLoad(5000));
            Assert.Contains(logged + cb, PluginLog().Substring(before));
            // No reply script runs: the page's script count is still the one before the call.
            Assert.Equal(from, page.ExecutedScripts.Count);
        }
    }
}
