using System;
using System.Collections.Generic;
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
        private readonly OwnServer server = new OwnServer();
        private readonly string tag = "t" + Guid.NewGuid().ToString("N").Substring(0, 6);
        private readonly CefV8Context page;

        public DownloadsTests(ProgramFixture program)
        {
            program.Server.Add("http://www.quatarex.com/dl.html", "<html><body>dl</body></html>");
            page = program.Open("http://www.quatarex.com/dl.html");
        }

        public void Dispose()
        {
            server.Dispose();
            Ui.Clean(tag);
        }

        private Control Download(string function, string json)
        {
            var old = Ui.On(() => Ui.Rows());
            Assert.True(ProgramFixture.Call(page, "GaldaVex." + function, json).GetBoolValue());
            return Ui.Row(function == "download" ? "书" + JsonMapper.ToObject(json)["id"] : (string)JsonMapper.ToObject(json)["title"], old);
        }

        // Holds the lesson at 3/4 until the row shows it, then pauses; gives the .tmp's length.
        private long HeldAndPaused(Control row, string tmp, byte[] data)
        {
            Ui.Status(row, "[" + data.Length * 3 / 4 * 100 / data.Length + "%]");
            Assert.Equal(data.Length * 3 / 4 * 100 / data.Length, Ui.On(() => ((ProgressBar)row.Controls.Find("progressBar1", true)[0]).Value));
            Ui.On(() => Ui.Button(row, "btnRunStop").PerformClick());
            server.Release();
            Ui.Status(row, "已暂停");
            return new FileInfo(tmp).Length;
        }

        [Fact]
        public void BookComesLessonByLessonOneBookAtATimeAndResumesAfterPause()
        {
            var one = Ui.Zip("index.html", new byte[] { 65, 66 });
            var big = Ui.Zip("data.bin", Ui.Noise(64000));
            var id = tag + "a";
            var row = Download("download", Ui.BookJson(id, server.Add("cover.jpg", new byte[] { 1, 2 }), server.Add("l1.zip", one), one.Length, server.Add("l2.zip", big, big.Length * 3 / 4), big.Length));
            var dir = Path.Combine(Ui.Folder, id);

            Assert.StartsWith("下载中... 第2/2课  [", Ui.Status(row, "第2/2课  ["));
            var second = Download("download", Ui.BookJson(tag + "b", "", server.Add("b1.zip", one), one.Length));
            Assert.Equal("排队中...", Ui.Status(second, "排队"));
            Assert.Equal("AB", File.ReadAllText(Path.Combine(dir, id + "l1", "index.html")));
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(dir, "cover.jpg")));
            using (var db = new SQLite.SQLiteConnection(Path.Combine(FileSystem.AppDataPath, "dm.dat")))
            {
                Assert.Equal(new[] { 1, 1, 2 }, new[] { "Book", "Chapter", "App" }.Select(t => db.Scalar<int>("select count(*) from " + t + " where " + (t == "Book" ? "id" : "bookId") + "=?", id)));
            }
            Assert.False(server.Was("/b1.zip"));

            var length = HeldAndPaused(row, Path.Combine(dir, id + "l2.tmp"), big);
            Assert.Equal("已暂停 第2/2课", Ui.Text(row, "lblStatus"));
            Assert.Equal("开始", Ui.Text(row, "btnRunStop"));
            Ui.Status(second, "已完成");
            Ui.Click(row, "btnRunStop");
            Ui.Status(row, "已完成");
            Assert.True(server.Was("/l2.zip bytes=" + length + "-"));
            Assert.Equal(Ui.Noise(64000), File.ReadAllBytes(Path.Combine(dir, id + "l2", "data.bin")));
            Assert.False(File.Exists(Path.Combine(dir, id + "l2.tmp")));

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
            Ui.Status(Download("download", json), "已完成");
            foreach (var bad in new[] { json, Ui.BookJson("..", ""), Ui.BookJson(tag + "e", "", "http://www.quatarex.com/x.zip", 1).Replace(tag + "el1", "../" + tag + "x") })
            {
                Assert.True(ProgramFixture.Call(page, "GaldaVex.download", bad).GetBoolValue());
                Assert.Equal(bad == json ? "该书已在下载列表中，不能重复下载！" : "获取下载地址出错，请稍候重试！", Ui.Answer("提示", "OK"));
            }
            Assert.False(Ui.On(() => Ui.Rows().Any(r => r.Controls.Find("lblTitle", true)[0].Text == "获取下载地址...")));
            Assert.False(Directory.Exists(Path.Combine(Ui.Folder, tag + "e")));
            Assert.False(Directory.Exists(Path.Combine(Ui.Folder, tag + "x")));

            var huge = Download("download", Ui.BookJson(tag + "f", "", "http://www.quatarex.com/f.zip", long.MaxValue / 4));
            Assert.Equal("空间不足，请清理磁盘后重试！", Ui.Status(huge, "空间"));
            Assert.False(Directory.Exists(Path.Combine(Ui.Folder, tag + "f")));
        }

        [Fact]
        public void BookStoppedHalfWayIsRestartedAtTheNextStart()
        {
            var big = Ui.Zip("data.bin", Ui.Noise(64000));
            var id = tag + "r";
            var row = Download("download", Ui.BookJson(id, "", server.Add("r.zip", big, big.Length * 3 / 4), big.Length));
            var length = HeldAndPaused(row, Path.Combine(Ui.Folder, id, id + "l1.tmp"), big);

            Assert.Equal("Wait>Complete", NextStart(RestartBook, id));
            Assert.True(server.Was("/r.zip bytes=" + length + "-"));
            Assert.Equal(Ui.Noise(64000), File.ReadAllBytes(Path.Combine(Ui.Folder, id, id + "l1", "data.bin")));
        }

        [Fact]
        public void MaterialGoesToTitleResZipNumberedWhenTakenWithPauseResumeAndRemove()
        {
            var data = Ui.Noise(64000);
            var title = tag + "素材";
            var row = Download("material_download", "{\"title\":\"" + title + "\",\"url\":\"" + server.Add("m.zip", data, data.Length * 3 / 4) + "\"}");
            var file = Path.Combine(Ui.Folder, title + "-res.zip");
            var length = HeldAndPaused(row, file + ".tmp", data);
            Assert.Equal("start", Ui.On(() => Ui.Button(row, "btnRunStop").ImageKey));
            Ui.Click(row, "btnRunStop");
            Ui.Status(row, "已完成");
            Assert.True(server.Was("/m.zip bytes=" + length + "-"));
            Assert.Equal(data, File.ReadAllBytes(file));
            Assert.StartsWith(title + " - 62.50 KB", Ui.Text(row, "lblTitle"));

            var again = Download("material_download", "{\"title\":\"" + title + "\",\"url\":\"" + server.Url + "m.zip\"}");
            Ui.Status(again, "已完成");
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Ui.Folder, title + "-res(1).zip")));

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
            var url = server.Add("p.zip", data, data.Length * 3 / 4);
            var row = Download("material_download", "{\"title\":\"" + tag + "\",\"url\":\"" + url + "\"}");
            var file = Path.Combine(Ui.Folder, tag + "-res.zip");
            var length = HeldAndPaused(row, file + ".tmp", data);

            Assert.Equal("Pause>Complete", NextStart(RestartMaterial, url));
            Assert.True(server.Was("/p.zip bytes=" + length + "-"));
            Assert.Equal(data, File.ReadAllBytes(file));
        }

        // The next start, as far as the download lists go: their classes loaded afresh in a new domain.
        private static string NextStart(CrossAppDomainDelegate start, string key)
        {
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
            item.Start();
            Until(() => item.State == MaterialDownloadItem.DownloadState.Complete);
            AppDomain.CurrentDomain.SetData("states", before + ">" + item.State);
        }

        private static void Until(Func<bool> done)
        {
            for (var i = 0; i < 300 && !done(); i++)
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// An HTTP server of the tests' own on the loopback (which the proxy setting leaves alone): a file
    /// added with a hold sends that many bytes first and the rest once released; "Range: bytes=N-" gets the rest.
    /// </summary>
    internal sealed class OwnServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, int> holds = new Dictionary<string, int>();
        private readonly ManualResetEvent released = new ManualResetEvent(false);
        private readonly List<string> asked = new List<string>();
        public readonly string Url;

        public OwnServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url.Replace("127.0.0.1", "+"));
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Answer(context));
                    }
                    catch
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public string Add(string name, byte[] data, int hold = 0)
        {
            lock (files)
            {
                files["/" + name] = data;
                holds["/" + name] = hold;
            }
            return Url + name;
        }

        public void Release()
        {
            released.Set();
        }

        public bool Was(string request)
        {
            lock (asked)
            {
                return asked.Contains(request);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var range = context.Request.Headers["Range"];
            lock (asked)
            {
                asked.Add(path + (range == null ? "" : " " + range));
            }
            byte[] data;
            int hold;
            lock (files)
            {
                files.TryGetValue(path, out data);
                holds.TryGetValue(path, out hold);
                holds.Remove(path);
            }
            var response = context.Response;
            try
            {
                if (data == null)
                {
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }
                var from = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
                var split = range == null && hold > 0 ? hold : data.Length;
                response.StatusCode = from > 0 ? 206 : 200;
                response.ContentLength64 = data.Length - from;
                response.OutputStream.Write(data, from, split - from);
                response.OutputStream.Flush();
                if (split < data.Length)
                {
                    released.WaitOne(20000);
                    response.OutputStream.Write(data, split, data.Length - split);
                }
                response.Close();
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            released.Set();
            listener.Close();
        }
    }
}
