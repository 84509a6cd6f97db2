/*
 * Drives the running program through the shared ProgramFixture. Each test opens a URL, either one
 * served by the fixture's recording HTTP server or one on a local scheme, and then checks the
 * windows, forms and requests that follow. Request counts come from the server's Requests list.
 * On-screen text comes from the main form's text boxes, read on its UI thread. Page script is
 * called with ProgramFixture.Call on the page's V8 context. Tests that change shared state (PATH,
 * files under the program's folders, book database "0", open reader forms) restore it in finally
 * blocks, so later tests in the collection start from the same place.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebBrowserBase = GaldaVex.Browser.WebBrowserBase;
using GaldaVex.Lib;
using GaldaVex.Plugin;
using SQLite;
using Xilium.CefGlue;
using Xunit;

namespace GaldaVex.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests and DownloadsTests
    /// share one ProgramFixture without running at the same time.
    /// </summary>
    [Collection("program")]
    public class BrowserTests
    {
        private readonly ProgramFixture program;

        public BrowserTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>
        /// Counts only requests whose RawUrl matches exactly, so a query string or another path is
        /// counted apart. The list is read under its own lock so the count does not race with
        /// requests being recorded.
        /// </summary>
        private int Asks(string url)
        {
            lock (program.Server.Requests)
            {
                return program.Server.Requests.Count(r => r.RawUrl == url);
            }
        }

        /// <summary>
        /// Registers a page whose title and body are both the given text, so a test can tell by the
        /// title that this page was loaded.
        /// </summary>
        private string Serve(string name, string title)
        {
            var url = "http://www.quatarex.com/" + name;
            program.Server.Add(url, "<html><head><title>" + title + "</title></head><body>" + title + "</body></html>");
            return url;
        }

        /// <summary>
        /// Runs on the control's UI thread through Invoke and joins the Text of every TextBox in
        /// the whole tree with newlines. Labels and other controls are left out.
        /// </summary>
        private static string Shown(Control control)
        {
            return (string)control.Invoke(new Func<string>(() => string.Join("\n", Descendants(control).OfType<TextBox>().Select(t => t.Text))));
        }

        /// <summary>
        /// Walks depth first: each child is followed at once by its own descendants, then the next
        /// child.
        /// </summary>
        private static Control[] Descendants(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c))).ToArray();
        }

        [Fact]
        public void ContextMenuOffersTheProgramsCommandsAndRunsThem()
        {
            var url = Serve("menu.html", "menu");
            program.Open(url);
            var host = program.Browser.GetHost();

            // The selection "abc" is non-empty, so the menu gets the copy-text entry. The Refresh
            // command then runs as if it had been picked.
            var menu = host.RunContextMenu("abc", (int)GaldaVex.Browser.ContextMenuCommand.Refresh, CefEventFlags.None);
            var labels = Enumerable.Range(0, menu.Count).Select(i => menu.GetLabelAt(i)).ToArray();
            Assert.Equal(new[] { "下载管理...", "重新加载此页", "复制文字", "", "检查更新...", Program.Version }, labels);
            Assert.False(menu.IsEnabled(0));
            program.Browser.WaitForLoad(10000);
            // Two requests for the page: one from Open and one from the Refresh command run by the
            // menu.
            Assert.Equal(2, Asks(url));

            // With an empty selection the copy-text entry is left out. The DownloadManager command
            // brings up DownloadsForm, which is hidden again on its own thread so later tests do
            // not see it.
            menu = host.RunContextMenu("", (int)GaldaVex.Browser.ContextMenuCommand.DownloadManager, CefEventFlags.None);
            Assert.DoesNotContain("复制文字", Enumerable.Range(0, menu.Count).Select(i => menu.GetLabelAt(i)));
            Assert.True(ProgramFixture.Wait(() => DownloadsForm.Instance.Visible));
            DownloadsForm.Instance.Invoke(new Action(DownloadsForm.Instance.Hide));

            // 0x74 is the Windows virtual-key code for F5. As a raw key-down it reloads the page,
            // giving the third request.
            host.SendKeyEvent(new CefKeyEvent { WindowsKeyCode = 0x74, EventType = CefKeyEventType.RawKeyDown });
            program.Browser.WaitForLoad(10000);
            Assert.Equal(3, Asks(url));
        }

        [Fact]
        public void PageThatFailsToLoadShowsTheErrorPageAndRequestsAskForChinese()
        {
            // The .invalid top-level domain never resolves, so the load always fails. The error
            // text is then looked for in the main form's text boxes for up to 10 seconds.
            program.Open("http://fail.invalid/");
            Assert.Contains("载入失败", ProgramFixture.Wait(() => Shown(program.Main).Contains("载入失败") ? "载入失败" : null, 10000));
            lock (program.Server.Requests)
            {
                // First throws if no request for the site root was recorded. The test needs one by
                // now, sent with zh-CN in its Accept-Language header.
                Assert.Contains("zh-CN", program.Server.Requests.First(r => r.RawUrl == "http://www.quatarex.com/").Headers["Accept-Language"]);
            }
            program.Open("http://fail.invalid/?q=a>b");
            Assert.DoesNotContain("b'>", Shown(program.Main));
        }

        [Fact]
        public void DownloadStartedByAPageIsHandedToTheSystemOverHttpOnly()
        {
            // Mono starts a URL as a program of that name on PATH: these stand in for the system.
            var bin = Path.Combine(Path.GetTempPath(), "download-" + Guid.NewGuid().ToString("N"));
            var seen = Path.Combine(bin, "seen");
            // One URL on the program's own xxt scheme, backed by the file written next, and one
            // http URL registered on the fixture server, which returns it.
            var urls = new[] { "xxt://www/d.zip", program.Server.Add("http://www.quatarex.com/d.zip", new byte[] { 1 }) };
            File.WriteAllBytes(Path.Combine(FileSystem.WWWPath, "d.zip"), new byte[] { 1 });
            foreach (var url in urls)
            {
                var stand = Path.Combine(bin, url.Replace("//", "/"));
                Directory.CreateDirectory(Path.GetDirectoryName(stand));
                // Each script appends the name it was run as ($0) to the file seen. That file
                // shows which URLs were handed to the system, and how.
                File.WriteAllText(stand, "#!/bin/sh\necho \"$0\" >> '" + seen + "'\n");
                System.Diagnostics.Process.Start("chmod", "+x '" + stand + "'").WaitForExit();
            }
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                program.Open(urls[0]);
                program.Open(urls[1]);
                Assert.True(ProgramFixture.Wait(() => File.Exists(seen)));
                // Leaves time for a late launch of the xxt URL to append its own line before the
                // file is read. Only the http line may be there.
                Thread.Sleep(300);
                Assert.Equal(new[] { bin + "/http://www.quatarex.com/d.zip" }, File.ReadAllLines(seen));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(bin, true);
                File.Delete(Path.Combine(FileSystem.WWWPath, "d.zip"));
            }
        }

        [Fact]
        public void NewerWebVersionIsFetchedIntoUpgradePak()
        {
            // Puts an older web version (1) into www/content/web.db, which the check compares
            // against the server's setting.
            var content = Directory.CreateDirectory(Path.Combine(FileSystem.WWWPath, "content")).FullName;
            var dbfile = Path.Combine(content, "web.db");
            var upgrade = FileSystem.CombineAppPath("upgrade.pak");
            File.Delete(upgrade);
            File.Delete(dbfile);
            using (var db = new SQLiteConnection(dbfile))
            {
                db.Execute("create table setting(name text, value text)");
                db.Execute("insert into setting values('webversion', '1')");
            }
            var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
            // writer and then the archive finishes the zip before ToArray reads it.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("index.html").Open()))
            {
                writer.Write("<html></html>");
            }
            // The update server reports webversion 2, newer than the 1 stored locally, and serves
            // the zip at the path the check fetches.
            program.Server.Add("http://updates.example/index.php/setting/getsetting", "[{\"name\":\"webversion\",\"value\":\"2\"}]");
            program.Server.Add("http://updates.example/stores/webversion/www.zip", zip.ToArray());
            // Book database "0" is closed here and in finally, so no open connection is left
            // around the web.db this test writes and deletes.
            Storage.CloseBookDB("0");
            try
            {
                // The store's own page gets no plugin bridge; the web version's page does.
                Assert.False(program.Open(Serve("web.html", "web")).GetGlobal().HasValue("external"));
                // A page on the local scheme, whose context gets the bridge, unlike the store page
                // opened just before.
                File.WriteAllText(Path.Combine(FileSystem.WWWPath, "web.html"), "<html></html>");
                var context = program.Open("xxt://www/web.html");
                // A Cordova-style prompt call: the second argument starts with "gap:" followed by
                // [service, action, callbackId], and the first holds the arguments. It opens the
                // Storage database "web".
                ProgramFixture.Call(context, "prompt", "[\"web\",\"1.0\",\"web\",1048576]", "gap:[\"Storage\",\"openDatabase\",\"cb1\"]");
                // The renderer message that starts the web-version check. Its results are the
                // upgrade.pak file and the updated setting that are waited for below.
                program.Browser.SendProcessMessage(CefProcessId.Renderer, CefProcessMessage.Create("check_web_version"));

                Assert.True(ProgramFixture.Wait(() => File.Exists(upgrade)));
                Assert.Equal("2", ProgramFixture.Wait(() => Storage.GetBookDB("0").Scalar<string>("select value from setting where name='webversion'") == "2" ? "2" : null));
            }
            finally
            {
                Storage.CloseBookDB("0");
                File.Delete(upgrade);
                File.Delete(dbfile);
                File.Delete(Path.Combine(FileSystem.WWWPath, "web.html"));
            }
        }

        [Fact]
        public void LocalSchemesServeTheProgramsFoldersOnly()
        {
            // Each run gets a fresh book folder under the user's documents, so a leftover from an
            // earlier run cannot satisfy the check.
            var lesson = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "秒秒学", "测试书" + Guid.NewGuid().ToString("N"));
            var files = new[]
            {
                Tuple.Create(Path.Combine(FileSystem.WWWPath, "page.html"), "xxt://www/page.html"),
                Tuple.Create(Path.Combine(FileSystem.BooksPath, "b1", "index.html"), "xxt://book/b1/index.html"),
                Tuple.Create(Path.Combine(FileSystem.BooksPath, "b1", "index.html"), "xxt://www/android_asset/book/b1/index.html"),
                Tuple.Create(Path.Combine(lesson, "l1", "index.html"), "mmx://book/" + Path.GetFileName(lesson) + "/l1/index.html"),
            };
            // A file in the program folder, outside every served folder, that the traversal URLs
            // below try to reach.
            File.WriteAllText(FileSystem.CombineAppPath("secret.html"), "<title>secret</title>");
            var browser = (WebBrowserBase)program.Main.Controls["webBrowser1"];
            try
            {
                foreach (var file in files)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file.Item1));
                    File.WriteAllText(file.Item1, "<html><title>本地页</title></html>");
                    program.Open(file.Item2);
                    // The title switching to 本地页 shows that the file on disk was served for that
                    // URL. The file is deleted at once so the next pair cannot pass on it.
                    Assert.Equal("本地页", ProgramFixture.Wait(() => browser.Title == "本地页" ? browser.Title : null, 5000));
                    File.Delete(file.Item1);
                }
                // A missing file, an encoded ".." under www, and an encoded "../" under book. For
                // each, the title must stay the URL itself, meaning no page with a title was
                // served, secret.html included.
                foreach (var url in new[] { "xxt://www/none.html", "xxt://www/%2e%2e/secret.html", "xxt://book/..%2fsecret.html" })
                {
                    program.Open(url);
                    Assert.Equal(url, ProgramFixture.Wait(() => browser.Title == url ? url : null, 5000));
                }
            }
            finally
            {
                Directory.Delete(lesson, true);
                File.Delete(FileSystem.CombineAppPath("secret.html"));
            }
        }

        [Fact]
        public async Task PopupOpensOneReaderPerFrameNameWithDialogsAndF5()
        {
            var url = Serve("reader.html", "reader");
            var context = program.Open(Serve("popup.html", "popup"));
            // Opens url in a window named r1. The features place it at left 10, top 20, 300 wide
            // and 200 high, which is the Rectangle(10, 20, 300, 200) expected below.
            ProgramFixture.Call(context, "open", url, "r1", "width=300,height=200,left=10,top=20");
            var reader = ProgramFixture.Wait(() => Application.OpenForms.OfType<ReaderForm>().FirstOrDefault(f => f.Visible));
            try
            {
                Assert.Equal("阅读", reader.Text);
                var place = new System.Drawing.Rectangle(10, 20, 300, 200);
                Assert.True(ProgramFixture.Wait(() => reader.Bounds == place), reader.Bounds.ToString());
                // Opening the same name r1 again must reuse the reader. The sleep gives a second
                // form time to appear before only one is asserted.
                ProgramFixture.Call(context, "open", url, "r1", "");
                Thread.Sleep(500);
                Assert.Single(Application.OpenForms.OfType<ReaderForm>());

                var browser = ((WebBrowserBase)reader.Controls["webBrowser1"]).Browser;
                Assert.True(browser.WaitForLoad(10000));
                var readerContext = browser.GetMainFrame().GetV8Context();
                // The confirm call waits on the dialog's callback and would block this thread, so
                // it runs as a task while the box is answered below.
                var confirm = Task.Run(() => ProgramFixture.Call(readerContext, "confirm", "继续阅读?"));
                var box = ProgramFixture.Wait(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "系统提示"));
                // Setting DialogResult closes the modal box. Yes must come back to the page as
                // true.
                box.Invoke(new Action(() => box.DialogResult = DialogResult.Yes));
                Assert.True((await confirm).GetBoolValue());

                browser.GetHost().SendKeyEvent(new CefKeyEvent { WindowsKeyCode = 0x74, EventType = CefKeyEventType.RawKeyDown });
                // Pressing F5 in the reader reloads it, so the reader URL is asked for a second
                // time: once by open and once by the reload.
                Assert.Equal(2, ProgramFixture.Wait(() => Asks(url) == 2 ? 2 : 0));
            }
            finally
            {
                // Closed on the reader's own thread, so the next test finds no ReaderForm left
                // open.
                reader.Invoke(new Action(reader.Close));
            }
        }
    }
}
