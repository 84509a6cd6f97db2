/*
 * Tests book and material downloads started from a page, through its GaldaVex.download and
 * GaldaVex.material_download functions, and watched through the rows of the downloads window. The
 * fixture server holds a response at three quarters of its data until released, so a test can
 * pause a download part-way and check that resuming asks for the rest with a Range header. Every
 * URL, id and title carries a per-test tag, so leftovers from other tests do not clash. Dispose
 * releases held responses and removes the tagged rows. NextStart runs a restart in a fresh
 * AppDomain and reports the item's state before and after it as "before>after".
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using GaldaVex.Lib;
using LitJson;
using Xilium.CefGlue;
using Xunit;
using Material = GaldaVex.MaterialDownloadItem.MaterialDownloads;

namespace GaldaVex.Tests
{
    [Collection("program")]
    public class DownloadsTests : IDisposable
    {
        private readonly ProgramFixture program;
        /// <summary>
        /// For example "t3f9a1c": "t" plus six hex digits of a new GUID. xUnit makes a new instance
        /// for each test, so each test gets its own tag.
        /// </summary>
        private readonly string tag = "t" + Guid.NewGuid().ToString("N").Substring(0, 6);
        private readonly CefV8Context page;

        /// <summary>
        /// The constructor runs before every test, so each test opens dl.html afresh and calls
        /// GaldaVex functions through that page's context.
        /// </summary>
        public DownloadsTests(ProgramFixture program)
        {
            this.program = program;
            program.Server.Add("http://www.quatarex.com/dl.html", "<html><body>dl</body></html>");
            page = program.Open("http://www.quatarex.com/dl.html");
        }

        public void Dispose()
        {
            // Releases any response still held, so no server thread stays blocked into the next
            // test, then cleans up this test's rows.
            program.Server.Release();
            Ui.Clean(tag);
        }

        private string Serve(string name, byte[] data, int hold = 0)
        {
            // hold is passed to the server; the tests here use three quarters of the data's
            // length.
            return program.Server.Add(program.Server.Url + tag + name, data, hold);
        }

        private bool Asked(string name, string range = null)
        {
            // range is the Range header value to look for, for example "bytes=48000-". With null
            // only the URL is checked.
            return program.Server.Asked(program.Server.Url + tag + name, range);
        }

        private Control Download(string function, string json)
        {
            // The rows that exist before the call are kept, so Ui.Row can tell the new row from
            // old ones. A book's row is found by "书" plus its id, a material's row by its title.
            var old = Ui.On(() => Ui.Rows());
            Assert.True(ProgramFixture.Call(page, "GaldaVex." + function, json).GetBoolValue());
            return Ui.Row(function == "download" ? "书" + JsonMapper.ToObject(json)["id"] : (string)JsonMapper.ToObject(json)["title"], old);
        }

        // Holds the lesson at 3/4 until the row shows it, then pauses; gives the .tmp's length.
        private long HeldAndPaused(Control row, string tmp, byte[] data, Action release = null)
        {
            // The percentage is worked out from the data's length the same way the program rounds
            // it, rather than hard-coded. 64000 bytes gives 48000 * 100 / 64000 = 75, but a
            // 64021-byte zip gives 48015 * 100 / 64021 = 74. After the pause the held response is
            // released, by default through the fixture server. The returned length of the .tmp
            // file is what a resume must ask for.
            Ui.Status(row, "[" + data.Length * 3 / 4 * 100 / data.Length + "%]");
            Assert.Equal(data.Length * 3 / 4 * 100 / data.Length, Ui.On(() => ((ProgressBar)row.Controls.Find("progressBar1", true)[0]).Value));
            Ui.On(() => Ui.Button(row, "btnRunStop").PerformClick());
            (release ?? program.Server.Release)();
            Ui.Status(row, "已暂停");
            return new FileInfo(tmp).Length;
        }

        [Fact]
        public void BookComesLessonByLessonOneBookAtATimeAndResumesAfterPause()
        {
            var one = Ui.Zip("index.html", new byte[] { 65, 66 });
            var big = Ui.Zip("data.bin", Ui.Noise(64000));
            var id = tag + "a";
            // Lesson 1 comes with a path of its own.
            var json = Ui.BookJson(id, Serve("cover.jpg", new byte[] { 1, 2 }), Serve("l1.zip", one), one.Length, Serve("l2.zip", big, big.Length * 3 / 4), big.Length).Replace("\"id\":\"" + id + "l1\"", "\"id\":\"" + id + "l1\",\"path\":\"" + Path.Combine(Ui.Folder, tag + "x") + "\"");
            // Lesson 1 is small and comes at once. Lesson 2 is held at three quarters, so the book
            // is still running while the checks below are made.
            var row = Download("download", json);
            var dir = Path.Combine(Ui.Folder, id);

            // The status shows lesson 2 of 2, so lesson 1 has finished while lesson 2 is held.
            Assert.StartsWith("下载中... 第2/2课  [", Ui.Status(row, "第2/2课  ["));
            // A second request for the same book still returns true, but it only shows the
            // duplicate warning and adds no row.
            Assert.True(ProgramFixture.Call(page, "GaldaVex.download", json).GetBoolValue());
            Assert.Equal("该书已在下载列表中，不能重复下载！", Ui.Answer("提示", "OK"));
            // A second book waits in the queue while the first is still downloading.
            var second = Download("download", Ui.BookJson(tag + "b", "", Serve("b1.zip", one), one.Length));
            Assert.Equal("排队中...", Ui.Status(second, "排队"));
            // Lesson 1 is unpacked into the book's own folder, and the path given to it in the
            // JSON is never created.
            Assert.Equal("AB", File.ReadAllText(Path.Combine(dir, id + "l1", "index.html")));
            Assert.False(Directory.Exists(Path.Combine(Ui.Folder, tag + "x")));
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(dir, "cover.jpg")));
            using (var db = new SQLite.SQLiteConnection(Path.Combine(FileSystem.AppDataPath, "dm.dat")))
            {
                // dm.dat holds one Book row, one Chapter row and two App rows for this id, in that
                // order.
                Assert.Equal(new[] { 1, 1, 2 }, new[] { "Book", "Chapter", "App" }.Select(t => db.Scalar<int>("select count(*) from " + t + " where " + (t == "Book" ? "id" : "bookId") + "=?", id)));
            }
            // Nothing was asked for the queued book while the first was running.
            Assert.False(Asked("b1.zip"));

            var length = HeldAndPaused(row, Path.Combine(dir, id + "l2.tmp"), big);
            Assert.Equal("已暂停 第2/2课", Ui.Text(row, "lblStatus"));
            Assert.Equal("开始", Ui.Text(row, "btnRunStop"));
            // Once the first book is paused, the queued one runs to its end.
            Ui.Status(second, "已完成");
            Ui.Click(row, "btnRunStop");
            Ui.Status(row, "已完成");
            // The resume asks for the rest of the file from the .tmp file's length onward, instead
            // of starting over.
            Assert.True(Asked("l2.zip", "bytes=" + length + "-"));
            Assert.Equal(Ui.Noise(64000), File.ReadAllBytes(Path.Combine(dir, id + "l2", "data.bin")));
            // After lesson 2 is unpacked, no .tmp file is left.
            Assert.False(File.Exists(Path.Combine(dir, id + "l2.tmp")));

            // Removing a book needs confirmation. Once confirmed, the row goes, the book's folder
            // goes and Downloads.List no longer has it.
            Ui.Click(row, "btnRemove");
            Assert.Contains("确定删除该书及已下载的文件吗？", Ui.Answer("删除确认", "OK"));
            Assert.True(ProgramFixture.Wait(() => row.IsDisposed));
            Assert.False(Directory.Exists(dir));
            Assert.False(Downloads.List.Contains(id));
        }

        [Fact]
        public void BookTakenTwiceNamedOutsideItsFolderOrTooBigForTheDiskIsRefused()
        {
            var json = Ui.BookJson(tag + "d", "");
            // The book is first taken once and left complete, so that asking again is a duplicate.
            Ui.Status(Download("download", json), "已完成");
            // Input that cannot be read: broken JSON, a book with only an id, and a book whose
            // lesson list holds a null.
            var unread = new[] { "{", "{\"id\":\"" + tag + "g\"}", Ui.BookJson(tag + "h", "").Replace("[]", "[null]") };
            // Each bad input still returns true and shows a message. A duplicate gets the
            // duplicate warning. An id of "..", a lesson id of "../" plus a name, and the
            // unreadable ones get the address error. None may leave a row or a folder behind.
            foreach (var bad in new[] { json, Ui.BookJson("..", ""), Ui.BookJson(tag + "e", "", "http://www.quatarex.com/x.zip", 1).Replace(tag + "el1", "../" + tag + "x") }.Concat(unread))
            {
                Assert.True(ProgramFixture.Call(page, "GaldaVex.download", bad).GetBoolValue());
                Assert.Equal(bad == json ? "该书已在下载列表中，不能重复下载！" : "获取下载地址出错，请稍候重试！", Ui.Answer("提示", "OK"));
            }
            Assert.False(Ui.On(() => Ui.Rows().Any(r => r.Controls.Find("lblTitle", true)[0].Text == "获取下载地址...")));
            Assert.False(Directory.Exists(Path.Combine(Ui.Folder, tag + "e")));
            Assert.False(Directory.Exists(Path.Combine(Ui.Folder, tag + "x")));

            // A declared size of long.MaxValue / 4 is more than any disk has, so the row fails
            // with the not-enough-space message before any folder is made.
            var huge = Download("download", Ui.BookJson(tag + "f", "", "http://www.quatarex.com/f.zip", long.MaxValue / 4));
            Assert.Equal("空间不足，请清理磁盘后重试！", Ui.Status(huge, "空间"));
            Assert.False(Directory.Exists(Path.Combine(Ui.Folder, tag + "f")));
        }

        [Fact]
        public void BookStoppedHalfWayIsRestartedAtTheNextStart()
        {
            var big = Ui.Zip("data.bin", Ui.Noise(64000));
            var id = tag + "r";
            var row = Download("download", Ui.BookJson(id, "", Serve("r.zip", big, big.Length * 3 / 4), big.Length));
            var length = HeldAndPaused(row, Path.Combine(Ui.Folder, id, id + "l1.tmp"), big);

            // In the new domain the book is read back as waiting. Autostart then takes it to
            // complete, resuming with a Range header.
            Assert.Equal("Wait>Complete", NextStart(RestartBook, id));
            Assert.True(Asked("r.zip", "bytes=" + length + "-"));
            Assert.Equal(Ui.Noise(64000), File.ReadAllBytes(Path.Combine(Ui.Folder, id, id + "l1", "data.bin")));
        }

        [Fact]
        public void LessonWhoseTmpGoesWhileItDownloadsIsFetchedAgain()
        {
            var big = Ui.Zip("data.bin", Ui.Noise(64000));
            var id = tag + "g";
            var row = Download("download", Ui.BookJson(id, "", Serve("g.zip", big, big.Length * 3 / 4), big.Length));
            Ui.Status(row, "%]");
            // The .tmp file is deleted while the response is held. After release, the lesson is
            // still complete with the right bytes, so it was fetched again rather than unpacked
            // from a partial file.
            File.Delete(Path.Combine(Ui.Folder, id, id + "l1.tmp"));
            program.Server.Release();
            Ui.Status(row, "已完成");
            Assert.Equal(Ui.Noise(64000), File.ReadAllBytes(Path.Combine(Ui.Folder, id, id + "l1", "data.bin")));
        }

        [Fact]
        public void LessonLongerThanDeclaredShowsAHundredPercentAndIsDone()
        {
            var big = Ui.Zip("data.bin", Ui.Noise(64000));
            // The declared size is half the real one, so the held three quarters is already past
            // it. The status must stop at [100%] and the lesson must still complete.
            var row = Download("download", Ui.BookJson(tag + "k", "", Serve("k.zip", big, big.Length * 3 / 4), big.Length / 2));
            Ui.Status(row, "[100%]");
            program.Server.Release();
            Ui.Status(row, "已完成");
        }

        [Fact]
        public void MaterialGoesToTitleResZipNumberedWhenTakenWithPauseResumeAndRemove()
        {
            var data = Ui.Noise(64000);
            var title = tag + "素材";
            // A material is saved as its title plus "-res.zip". While it downloads it is written
            // to that name plus ".tmp".
            var row = Download("material_download", "{\"title\":\"" + title + "\",\"url\":\"" + Serve("m.zip", data, data.Length * 3 / 4) + "\"}");
            var file = Path.Combine(Ui.Folder, title + "-res.zip");
            var length = HeldAndPaused(row, file + ".tmp", data);
            // While paused, the run/stop button shows the image keyed "start".
            Assert.Equal("start", Ui.On(() => Ui.Button(row, "btnRunStop").ImageKey));
            Ui.Click(row, "btnRunStop");
            Ui.Status(row, "已完成");
            Assert.True(Asked("m.zip", "bytes=" + length + "-"));
            Assert.Equal(data, File.ReadAllBytes(file));
            // 64000 bytes / 1024 = 62.5, shown with two decimals as "62.50 KB" after the title.
            Assert.StartsWith(title + " - 62.50 KB", Ui.Text(row, "lblTitle"));

            // Taking the same material again does not overwrite the first. It goes to the first
            // free name, "-res(1).zip".
            var again = Download("material_download", "{\"title\":\"" + title + "\",\"url\":\"" + program.Server.Url + tag + "m.zip\"}");
            Ui.Status(again, "已完成");
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Ui.Folder, title + "-res(1).zip")));

            // The first row is removed with "delete file" unchecked, so its file stays. The second
            // is removed with it checked, so its file goes. Both leave Material.List.
            foreach (var keep in new[] { true, false })
            {
                var remove = keep ? row : again;
                Ui.Click(remove, "btnRemove");
                var form = ProgramFixture.Wait(() => Ui.On(() => Application.OpenForms.OfType<DeleteForm>().FirstOrDefault()));
                form.Invoke(new Action(() =>
                {
                    ((CheckBox)form.Controls["chkDeleteFile"]).Checked = !keep;
                    ((Button)form.Controls["btnOK"]).PerformClick();
                }));
                Assert.True(ProgramFixture.Wait(() => remove.IsDisposed));
            }
            Assert.True(File.Exists(file));
            Assert.False(File.Exists(Path.Combine(Ui.Folder, title + "-res(1).zip")));
            Assert.Equal(0, Material.List.Count(m => m.material.title == title));
        }

        [Fact]
        public void PausedMaterialIsRestoredPausedAtTheNextStartAndResumes()
        {
            var data = Ui.Noise(64000);
            var url = Serve("p.zip", data, data.Length * 3 / 4);
            var row = Download("material_download", "{\"title\":\"" + tag + "\",\"url\":\"" + url + "\"}");
            var file = Path.Combine(Ui.Folder, tag + "-res.zip");
            var length = HeldAndPaused(row, file + ".tmp", data);

            // The material is read back as paused in the new domain. Start resumes it with a Range
            // header from the .tmp file's length.
            Assert.Equal("Pause>Complete", NextStart(RestartMaterial, url));
            Assert.True(Asked("p.zip", "bytes=" + length + "-"));
            Assert.Equal(data, File.ReadAllBytes(file));
        }

        [Fact]
        public void MaterialTakesAFreeNameAndFailsWhenItsNameIsTakenMeanwhile()
        {
            var data = Ui.Noise(64000);
            var json = "{\"title\":\"" + tag + "\",\"url\":\"" + Serve("t.zip", data, data.Length * 3 / 4) + "\"}";
            // The first copy is held at three quarters. The second, with the same title, waits in
            // the queue behind it.
            var row = Download("material_download", json);
            Ui.Status(row, "%]");
            var second = Download("material_download", json);
            Ui.Status(second, "排队");
            // Another file takes the name the first copy was going to save under, before its data
            // is complete.
            File.WriteAllText(Path.Combine(Ui.Folder, tag + "-res.zip"), "mine");
            program.Server.Release();
            // The first copy fails to save and leaves the other file untouched. The second then
            // takes the free name "-res(1).zip".
            Assert.Equal("保存文件失败！", Ui.Status(row, "失败"));
            Ui.Status(second, "已完成");
            Assert.Equal("mine", File.ReadAllText(Path.Combine(Ui.Folder, tag + "-res.zip")));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Ui.Folder, tag + "-res(1).zip")));
        }

        [Fact]
        public void MaterialResumedFromAServerThatIgnoresRangeStartsOver()
        {
            var data = Ui.Noise(64000);
            var released = new ManualResetEvent(false);
            // The whole-file server returns every byte again on resume. The finished file must
            // still equal the data once, with no part of it saved twice.
            var row = Download("material_download", "{\"title\":\"" + tag + "\",\"url\":\"" + WholeFileServer(data, released) + "\"}");
            var file = Path.Combine(Ui.Folder, tag + "-res.zip");
            HeldAndPaused(row, file + ".tmp", data, () => released.Set());
            Ui.Click(row, "btnRunStop");
            Ui.Status(row, "已完成");
            Assert.Equal(data, File.ReadAllBytes(file));
        }

        // A server that ignores Range: the whole file each time, the first time held at 3/4 until released.
        internal static string WholeFileServer(byte[] data, WaitHandle released)
        {
            // Binds to port 0 so the system picks a free port, reads that port and frees it again,
            // then starts an HttpListener on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                // The first response stops after three quarters of the data (48000 of 64000 bytes)
                // until released. Every later response uses hold = data.Length and sends all of
                // it. Once the ManualResetEvent is set, WaitOne returns at once. Every response
                // declares the full length and sends no Content-Range.
                for (var hold = data.Length * 3 / 4; ; hold = data.Length)
                {
                    var response = listener.GetContext().Response;
                    response.ContentLength64 = data.Length;
                    // A client that drops the connection on pause makes the writes throw. The
                    // error is swallowed so the loop goes on to serve the next request.
                    try
                    {
                        response.OutputStream.Write(data, 0, hold);
                        response.OutputStream.Flush();
                        released.WaitOne();
                        response.OutputStream.Write(data, hold, data.Length - hold);
                        response.Close();
                    }
                    catch
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            // The file name is only for show: every path under the prefix gets the same data.
            return url + "w.zip";
        }

        // The next start, as far as the download lists go: their classes loaded afresh in a new domain.
        private static string NextStart(CrossAppDomainDelegate start, string key)
        {
            // A new domain with the same setup as this one. The key goes in and the states come
            // out through SetData and GetData. The domain is unloaded even when the callback
            // throws.
            var domain = AppDomain.CreateDomain("next start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("key", key);
                domain.DoCallBack(start);
                return (string)domain.GetData("states");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Runs inside the new domain. It finds the book by the key, notes its state, starts the
        /// autostart and waits for completion.
        /// </summary>
        private static void RestartBook()
        {
            var book = Downloads.List[(string)AppDomain.CurrentDomain.GetData("key")];
            var before = book.State;
            Downloads.autostart();
            Until(() => book.State == Downloads.DownloadState.Complete);
            AppDomain.CurrentDomain.SetData("states", before + ">" + book.State);
        }

        private static void RestartMaterial()
        {
            var item = Material.List.First(m => m.material.url == (string)AppDomain.CurrentDomain.GetData("key"));
            var before = item.State;
            // Started directly, so a material restored as paused is resumed.
            item.Start();
            Until(() => item.State == MaterialDownloadItem.DownloadState.Complete);
            AppDomain.CurrentDomain.SetData("states", before + ">" + item.State);
        }

        /// <summary>
        /// Polls up to 300 times at 50 ms, about 15 seconds, then returns quietly. On a timeout the
        /// recorded state is not Complete and the caller's assertion fails.
        /// </summary>
        private static void Until(Func<bool> done)
        {
            for (var i = 0; i < 300 && !done(); i++)
            {
                Thread.Sleep(50);
            }
        }
    }
}
