using System;
using System.IO;
using System.Text;

namespace GaldaVex.Lib
{
    /// <summary>
    /// The program's folders and the file operations the plugins share.
    /// </summary>
    public static class FileSystem
    {
        /// <summary>
        /// Each byte of a book package's magazine.db is XOR-ed with this key.
        /// </summary>
        private const byte BookDBKey = 0x5A;

        private static readonly byte[] SQLiteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

        /// <summary>
        /// The program's folder: CEF's resources, upgrade.pak and the local databases.
        /// </summary>
        public static string AppPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); }
        }

        /// <summary>
        /// The user's data folder for the program, made when missing.
        /// </summary>
        public static string AppDataPath
        {
            get { return CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GaldaVex")); }
        }

        /// <summary>
        /// CEF's cache.
        /// </summary>
        public static string CachePath
        {
            get { return Combine(AppDataPath, "cache"); }
        }

        /// <summary>
        /// The web version beside the program.
        /// </summary>
        public static string WWWPath
        {
            get { return Combine(AppPath, "www"); }
        }

        /// <summary>
        /// The downloaded book packages and their unpacked folders.
        /// </summary>
        public static string BooksPath
        {
            get { return Combine(AppDataPath, "books"); }
        }

        /// <summary>
        /// The decrypted book databases, "&lt;id&gt;.db", made when missing.
        /// </summary>
        public static string BooksDBPath
        {
            get { return CreateDirectory(Combine(AppDataPath, "booksdb")); }
        }

        private static string CreateDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// Joins a folder and a relative path written with '/'.
        /// </summary>
        public static string Combine(string folder, string relative)
        {
            return Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        public static string CombineAppPath(string relative)
        {
            return Combine(AppPath, relative);
        }

        public static string CombineDataPath(string relative)
        {
            return Combine(AppDataPath, relative);
        }

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// Deletes the folder with everything in it.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            Directory.Delete(path, true);
        }

        /// <summary>
        /// Writes the plain database of a book package's enciphered magazine.db to dst. Returns
        /// false, and leaves no dst, when the result is not a SQLite database.
        /// </summary>
        public static bool BookDBDecrypt(string src, string dst)
        {
            byte[] data = File.ReadAllBytes(src);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= BookDBKey;
            }
            bool ok = data.Length >= SQLiteHeader.Length;
            for (int i = 0; ok && i < SQLiteHeader.Length; i++)
            {
                ok = data[i] == SQLiteHeader[i];
            }
            if (ok)
            {
                File.WriteAllBytes(dst, data);
            }
            else
            {
                File.Delete(dst);
            }
            return ok;
        }
    }
}
