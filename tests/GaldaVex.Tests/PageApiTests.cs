/*
 * Exercises the bridge object that a loaded web page calls through CEF's V8 context. Each test
 * opens a page served by the fixture's fake server, calls a function on the bridge's global
 * object, and checks the boolean it returns, the effect on the main window or downloads window, or
 * files on disk. The class shares one ProgramFixture with the other classes in the "program"
 * collection, so tests run one at a time against one running program and must leave its windows as
 * they found them. Each instance gets a random tag that prefixes its book ids, titles and file
 * names. Dispose passes that tag to Ui.Clean, which waits for this test's downloads to stop and
 * then deletes only its files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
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
    public class PageApiTests : IDisposable
    {
        private readonly ProgramFixture program;
        /// <summary>
        /// "t" plus the first six hex digits of a new GUID, for example "t3f9a1c", so Ui.Row and
        /// Ui.Clean match this test's rows and files and not those left by another test.
        /// </summary>
        private readonly string tag = "t" + Guid.NewGuid().ToString("N").Substring(0, 6);
        private readonly CefV8Context page;

        public PageApiTests(ProgramFixture program)
        {
            this.program = program;
            program.Server.Add("http://www.quatarex.com/x.html", "<html><head><title>x</title></head><body>x</body></html>");
            // Every test needs a live V8 context, so the page is opened before the test body runs.
            page = program.Open("http://www.quatarex.com/x.html");
        }

        public void Dispose()
        {
            // Runs after every test, including failed ones, so no book or material of this tag is
            // left in the shared download folder.
            Ui.Clean(tag);
        }

        private CefV8Value Call(string name, params object[] args)
        {
            // Prefixes the bridge's global object, so Call("download", json) runs the page's
            // download function with json as its only argument.
            return ProgramFixture.Call(page, "GaldaVex." + name, args);
        }

        private T OnMain<T>(Func<T> func)
        {
            // Runs func on the main form's UI thread through Control.Invoke and casts the boxed
            // result, because Bounds and WindowState are read from the test thread.
            return (T)program.Main.Invoke(func);
        }

        /// <summary>
        /// A V8 function body that only counts calls; it returns true with no value and no
        /// exception, so the page sees the call as handled.
        /// </summary>
        private sealed class Callback : CefV8Handler
        {
            public int Calls;

            protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
            {
                // Interlocked because CEF runs Execute on its own thread while the test thread
                // polls Calls.
                Interlocked.Increment(ref Calls);
                returnValue = null;
                exception = null;
                return true;
            }
        }

        [Fact]
        public void DownloadOpensTheDownloadsWindowWithTheBook()
        {
            // The window is hidden first, so the later Visible check can only pass because of the
            // download call.
            DownloadsForm.Instance.Invoke(new Action(DownloadsForm.Instance.Hide));
            Assert.False(Call("download", "").GetBoolValue());
            // An empty argument must not open the window; this check allows 500 ms for it to
            // appear.
            Assert.False(ProgramFixture.Wait(() => Ui.On(() => DownloadsForm.Instance.Visible), 500));

            Assert.True(Call("download", Ui.BookJson(tag, "")).GetBoolValue());
            Assert.True(ProgramFixture.Wait(() => Ui.On(() => DownloadsForm.Instance.Visible)));
            // BookJson names the book "书" plus the tag; waiting for the finished status lets
            // Dispose clean up a download that has stopped.
            Ui.Status(Ui.Row("书" + tag), "已完成");
        }

        [Fact]
        public void MaterialDownloadOpensTheDownloadsWindowWithTheMaterial()
        {
            DownloadsForm.Instance.Invoke(new Action(DownloadsForm.Instance.Hide));
            Assert.False(Call("material_download", "").GetBoolValue());
            program.Server.Add("http://www.quatarex.com/" + tag + "m.zip", new byte[] { 7, 8, 9 });

            // A material is given by title and url only; its row is titled by the tag alone, as
            // Ui.Row shows below.
            Assert.True(Call("material_download", "{\"title\":\"" + tag + "\",\"url\":\"http://www.quatarex.com/" + tag + "m.zip\"}").GetBoolValue());
            Assert.True(ProgramFixture.Wait(() => Ui.On(() => DownloadsForm.Instance.Visible)));
            Ui.Status(Ui.Row(tag), "已完成");
            // The material is saved under Ui.Folder as the title plus "-res.zip".
            Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(Path.Combine(Ui.Folder, tag + "-res.zip")));
        }

        [Fact]
        public void GetLocalAppGivesTheFinishedLessonsAndThenEachOneThatFinishes()
        {
            var callback = new Callback();
            var function = CefV8Value.CreateFunction("found", callback);
            var from = program.Browser.GetMainFrame().ExecutedScripts.Count;
            // Collects the scripts the main frame ran after this point whose text holds "return
            // [", with backslashes removed so escaped quotes compare as plain quotes.
            Func<string[]> replies = () => program.Browser.GetMainFrame().ExecutedScripts.Skip(from).Where(s => s.Contains("return [")).Select(s => s.Replace("\\", "")).ToArray();
            // One small archive serves as the package of both lessons of the book below.
            var one = Ui.Zip("index.html", new byte[] { 1 });
            program.Server.Add("http://www.quatarex.com/" + tag + ".zip", one);
            var url = "http://www.quatarex.com/" + tag + ".zip";

            Assert.True(Call("getLocalApp", tag, function).GetBoolValue());
            // With nothing downloaded the first call answers once, with an empty list.
            Assert.True(ProgramFixture.Wait(() => callback.Calls == 1));
            // Two lessons at the same url and size: each one that finishes calls the callback
            // again, so the count goes from 1 to 3.
            Assert.True(Call("download", Ui.BookJson(tag, "", url, one.Length, url, one.Length)).GetBoolValue());
            Assert.True(ProgramFixture.Wait(() => callback.Calls == 3));
            Assert.True(Call("getLocalApp", tag, function).GetBoolValue());
            // Asking again now lists both finished lessons in a fourth call.
            Assert.True(ProgramFixture.Wait(() => callback.Calls == 4));

            var expected = new[] { "[]", "[\"" + tag + "l1\"]", "[\"" + tag + "l2\"]", "[\"" + tag + "l1\",\"" + tag + "l2\"]" };
            // Cuts each reply from "return [" to the first "]"; for a script ending in 'return
            // ["t1l1"]' that is exactly that text. The order asserted has lesson 1 reported before
            // lesson 2.
            Assert.Equal(expected.Select(e => "return " + e), replies().Select(s => s.Substring(s.IndexOf("return ["), s.IndexOf("]") + 1 - s.IndexOf("return ["))));

            // Two calls before the first reply: each callback gets its own reply.
            var other = new Callback();
            // V8Task.Execute runs both calls in one turn of the page context; tag + "x" has no
            // lessons, so the other callback gets an empty list.
            GaldaVex.Plugin.V8Task.Execute(page, c => { Call("getLocalApp", tag, function); Call("getLocalApp", tag + "x", CefV8Value.CreateFunction("other", other)); });
            Assert.True(ProgramFixture.Wait(() => callback.Calls == 5 && other.Calls == 1));
        }

        [Fact]
        public void FullScreenFillsTheScreenUntilModeOneAndWindowModeFollows()
        {
            var normal = OnMain(() => program.Main.Bounds);
            // The mode must be a number: the string "2" is refused.
            Assert.False(Call("fullscreen", "2").GetBoolValue());
            Assert.True(Call("fullscreen", 2).GetBoolValue());
            Assert.Equal(2, page.GetGlobal().GetValue("GaldaVex").GetValue("window_mode").GetIntValue());
            // Mode 2 removes the border and sets the window's bounds to those of its screen.
            Assert.True(ProgramFixture.Wait(() => OnMain(() => program.Main.FormBorderStyle == FormBorderStyle.None && program.Main.Bounds == Screen.FromControl(program.Main).Bounds)));

            Assert.True(Call("fullscreen", 1).GetBoolValue());
            Assert.Equal(1, page.GetGlobal().GetValue("GaldaVex").GetValue("window_mode").GetIntValue());
            // Mode 1 brings back the sizable border and exactly the bounds saved before the test.
            Assert.True(ProgramFixture.Wait(() => OnMain(() => program.Main.FormBorderStyle == FormBorderStyle.Sizable && program.Main.Bounds == normal)));
        }

        [Fact]
        [Trait("Display", "WindowManager")]
        public void MinimizeMinimizesTheMainWindow()
        {
            Assert.True(Call("minimize").GetBoolValue());
            try
            {
                Assert.True(ProgramFixture.Wait(() => OnMain(() => program.Main.WindowState == FormWindowState.Minimized), 5000));
            }
            finally
            {
                // Restored in finally so later tests in the collection find a normal window even
                // when the assertion failed; the wait's result is ignored.
                program.Main.Invoke(new Action(() => program.Main.WindowState = FormWindowState.Normal));
                ProgramFixture.Wait(() => OnMain(() => program.Main.WindowState == FormWindowState.Normal), 5000);
            }
        }

        [Fact]
        public void SysOpenUrlStartsOnlyHttpUrlsResolvedAgainstThePage()
        {
            // Mono starts a URL as a program of that name on PATH when there is one: these stand in for the browser.
            var bin = Path.Combine(Path.GetTempPath(), "openurl-" + tag);
            // Each script appends its own invoked name here, one line per start.
            var seen = Path.Combine(bin, "seen");
            foreach (var url in new[] { "http://www.quatarex.com/help/a.html", "https://www.quatarex.com/b", "ftp://www.quatarex.com/c" })
            {
                var stand = Path.Combine(bin, url.Replace("//", "/"));
                Directory.CreateDirectory(Path.GetDirectoryName(stand));
                File.WriteAllText(stand, "#!/bin/sh\necho \"$0\" >> '" + seen + "'\n");
                Process.Start(new ProcessStartInfo("chmod", "+x '" + stand + "'") { UseShellExecute = false }).WaitForExit();
            }
            var path = Environment.GetEnvironmentVariable("PATH");
            // The ":" separator is the Unix PATH form; bin goes first so these scripts are found
            // before any real program.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                // A relative address is resolved against the page's URL into the http URL whose
                // script was made above.
                Assert.True(Call("sys_openurl", "help/a.html").GetBoolValue());
                Assert.True(Call("sys_openurl", "https://www.quatarex.com/b").GetBoolValue());
                Assert.False(Call("sys_openurl", "ftp://www.quatarex.com/c").GetBoolValue());
                Assert.False(Call("sys_openurl", "").GetBoolValue());
                Assert.True(ProgramFixture.Wait(() => File.Exists(seen) && File.ReadAllLines(seen).Length == 2));
                // Gives any late third start time to write its line before the exact comparison.
                Thread.Sleep(300);
                // $0 is the name as looked up on PATH, bin + "/" + URL; the doubled slash still
                // reaches the script made above. Sorting removes any dependence on which start
                // finished first.
                Assert.Equal(new[] { bin + "/http://www.quatarex.com/help/a.html", bin + "/https://www.quatarex.com/b" }, File.ReadAllLines(seen).OrderBy(l => l));
            }
            finally
            {
                // Restored and cleaned in finally so a failed assertion does not leave the scripts
                // on PATH for later tests.
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(bin, true);
            }
        }

        [Fact]
        public void ReleaseMemoryAnswersTrue()
        {
            Assert.True(Call("release_memory").GetBoolValue());
        }
    }

    /// <summary>
    /// The downloads window's rows, message boxes and Documents/秒秒学, for the tests of the page and downloads.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Documents (the Personal special folder) plus "秒秒学", where the tests expect the
        /// downloaded books and materials to be saved.
        /// </summary>
        public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "秒秒学");

        public static T On<T>(Func<T> func)
        {
            // Runs func on the downloads window's thread, since its controls are only touched
            // there.
            return (T)DownloadsForm.Instance.Invoke(func);
        }

        public static void On(Action action)
        {
            DownloadsForm.Instance.Invoke(action);
        }

        public static Control[] Rows()
        {
            // Each child of flowLayoutPanel1 is one download row.
            return DownloadsForm.Instance.Controls["flowLayoutPanel1"].Controls.Cast<Control>().ToArray();
        }

        public static Control Row(string title, Control[] old = null)
        {
            // Waits for the first row not in old whose lblTitle starts with title; passing the
            // rows seen before lets a caller find a row added later with the same title. Find
            // searches nested controls, and [0] needs every row to have lblTitle.
            var row = ProgramFixture.Wait(() => On(() => Rows().Except(old ?? new Control[0]).FirstOrDefault(r => r.Controls.Find("lblTitle", true)[0].Text.StartsWith(title))));
            Assert.NotNull(row);
            return row;
        }

        public static string Text(Control row, string name)
        {
            return On(() => row.Controls.Find(name, true)[0].Text);
        }

        public static string Status(Control row, string part)
        {
            // Waits for lblStatus to contain part and returns the whole status text; the assertion
            // message shows the last status seen.
            var status = ProgramFixture.Wait(() => Text(row, "lblStatus").Contains(part) ? Text(row, "lblStatus") : null);
            Assert.True(status != null, part + " not in " + Text(row, "lblStatus"));
            return status;
        }

        public static Button Button(Control row, string name)
        {
            return (Button)row.Controls.Find(name, true)[0];
        }

        public static void Click(Control row, string name)
        {
            // BeginInvoke returns at once, so a click that opens a modal message box does not
            // block the test thread, which can then reach the box with Answer.
            DownloadsForm.Instance.BeginInvoke(new Action(() => Button(row, name).PerformClick()));
        }

        // Clicks a button of the message box with that caption and gives its text.
        public static string Answer(string caption, string button)
        {
            // Looks among the open forms for a visible one whose caption matches.
            var box = ProgramFixture.Wait(() => On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption && f.Visible)));
            Assert.NotNull(box);
            // The text is read from the box's private msgbox_text field by reflection, before the
            // click closes it.
            var text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            // Clicks on the box's own thread the first button, searched at any depth, whose text
            // matches.
            box.Invoke(new Action(() => Descendants(box).OfType<Button>().First(b => b.Text == button).PerformClick()));
            ProgramFixture.Wait(() => box.IsDisposed || !box.Visible);
            return text;
        }

        private static IEnumerable<Control> Descendants(Control control)
        {
            // Depth first: each control comes before its own children.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        public static byte[] Noise(int length)
        {
            var bytes = new byte[length];
            // Seeded with the length, so the same length gives the same bytes on every run.
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        public static byte[] Zip(string name, byte[] data)
        {
            var memory = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the archive is disposed; disposing it
            // writes the central directory before ToArray reads the bytes.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (var entry = zip.CreateEntry(name, CompressionLevel.NoCompression).Open())
            {
                entry.Write(data, 0, data.Length);
            }
            return memory.ToArray();
        }

        // A book of one chapter; lessons are given as url, size pairs and named <id>l1, <id>l2...
        public static string BookJson(string id, string cover, params object[] lessons)
        {
            // lessons alternate url and size, so their count is halved and an odd last item is
            // ignored; Convert.ToInt64 takes int or long sizes. BookJson("t1", "", u, 22) gives
            // one lesson "t1l1" in chapter "t1c".
            var apps = Enumerable.Range(0, lessons.Length / 2).Select(i => new { id = id + "l" + (i + 1), chapterId = id + "c", bookId = id, name = "课", appZipUrl = (string)lessons[2 * i], appZipSize = Convert.ToInt64(lessons[2 * i + 1]) });
            return JsonMapper.ToJson(new { id, name = "书" + id, coverUrl = cover, chapterAppVoList = new[] { new { id = id + "c", bookId = id, name = "章", appByChapterVoList = apps.ToArray() } } });
        }

        // Waits for the tag's downloads to stop first (a lesson whose .tmp goes while it downloads is fetched again).
        public static void Clean(string tag)
        {
            // The download states treated as still running; a book in any other state can have its
            // files deleted.
            var busy = new[] { Downloads.DownloadState.Prepare, Downloads.DownloadState.CheckSpace, Downloads.DownloadState.WriteDB, Downloads.DownloadState.Downloading };
            ProgramFixture.Wait(() =>
            {
                // Both lists are locked, always in this order, so the check sees them at one
                // moment.
                lock (Downloads.List)
                lock (Material.List)
                {
                    return !Downloads.List.Any(d => d.book.id.StartsWith(tag) && busy.Contains(d.State)) && !Material.List.Any(m => m.material.title.StartsWith(tag) && m.State == MaterialDownloadItem.DownloadState.Downloading);
                }
            }, 10000);
            if (!Directory.Exists(Folder))
            {
                return;
            }
            foreach (var dir in Directory.GetDirectories(Folder, tag + "*"))
            {
                Directory.Delete(dir, true);
            }
            foreach (var file in Directory.GetFiles(Folder, tag + "*"))
            {
                File.Delete(file);
            }
            // The folder itself is removed only when no other test left anything in it.
            if (!Directory.EnumerateFileSystemEntries(Folder).Any())
            {
                Directory.Delete(Folder);
            }
        }
    }
}
