using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using GaldaVex.Lib;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace GaldaVex.Tests
{
    public class LibTests : IDisposable
    {
        // The key the packages are assumed to use (FileSystem.BookDBKey).
        private const byte Key = 0x5A;

        private readonly string dir = Path.Combine(Path.GetTempPath(), "libtests-" + Guid.NewGuid().ToString("N"));

        public LibTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Builds "&lt;id&gt;.ebook" holding assets/www/content/magazine.db, unpacks it as
        /// UnzipPlugin does, and returns the path of the unpacked magazine.db.
        /// </summary>
        private string UnpackBook(byte[] magazine)
        {
            string ebook = Path.Combine(dir, "b1.ebook");
            using (var zip = new ZipArchive(File.Create(ebook), ZipArchiveMode.Create))
            using (var s = zip.CreateEntry("assets/www/content/magazine.db").Open())
            {
                s.Write(magazine, 0, magazine.Length);
            }
            new FastZip().ExtractZip(ebook, Path.Combine(dir, "b1"), "");
            return FileSystem.Combine(Path.Combine(dir, "b1"), "assets/www/content/magazine.db");
        }

        [Fact]
        public void BookDBDecrypt_WritesThePlainDatabase()
        {
            byte[] plain = Encoding.ASCII.GetBytes("SQLite format 3\0").Concat(Enumerable.Range(0, 600).Select(i => (byte)i)).ToArray();
            string src = UnpackBook(plain.Select(b => (byte)(b ^ Key)).ToArray());
            string dst = Path.Combine(dir, "b1.db");

            Assert.True(FileSystem.BookDBDecrypt(src, dst));
            Assert.Equal(plain, File.ReadAllBytes(dst));
        }

        [Fact]
        public void BookDBDecrypt_RefusesAPackageThatIsNoDatabase()
        {
            // A plain database, not enciphered, does not decrypt to one.
            string src = UnpackBook(Encoding.ASCII.GetBytes("SQLite format 3\0 and some pages"));
            string dst = Path.Combine(dir, "b1.db");

            Assert.False(FileSystem.BookDBDecrypt(src, dst));
            Assert.False(File.Exists(dst));
        }

        [Fact]
        public void CancelDownload_DeletesThePartialFileOfADownloadNotStarted()
        {
            // As a download reloaded at start, left by the last run, and removed before it runs.
            string partial = Path.Combine(dir, "b1.ebook.partial");
            File.WriteAllBytes(partial, new byte[10]);
            new HttpFile(new TaskInfo() { ID = "b1", URL = "http://books.test/b1.ebook", FilePath = dir, FileName = "b1.ebook" }).CancelDownload();
            Assert.True(System.Threading.SpinWait.SpinUntil(() => !File.Exists(partial), 5000));
        }
    }
}
