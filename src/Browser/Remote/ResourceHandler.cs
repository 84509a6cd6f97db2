/*
 * Serves the custom-scheme requests CEF hands to it by reading local files. ProcessRequest
 * resolves the URL through GetFile and, when the file exists, opens it into the stream field and
 * picks a MIME type from its extension. GetResponseHeaders then answers 200 with the file length,
 * or 404 when stream is null. ReadResponse copies chunks until the file runs out. The stream is
 * the state carried between these calls, and Cancel closes it both at end of data and when CEF
 * aborts the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GaldaVex.Lib;
using Xilium.CefGlue;

namespace GaldaVex.Browser.Remote
{
    /// <summary>
    /// Answers an xxt:// or mmx:// request with the file it names: xxt://www/ under WWWPath
    /// (xxt://www/android_asset/book/ under BooksPath), xxt://book/ under BooksPath, mmx://book/
    /// under the folder the lessons are unpacked to. A missing file, or a path that leaves its
    /// folder, gets 404.
    /// </summary>
    sealed class ResourceHandler : CefResourceHandler
    {
        private const string AssetBookPrefix = "android_asset/book/";

        /// <summary>
        /// Lookup ignores case, so ".PNG" finds image/png. An extension not listed, or none at all,
        /// falls back to application/octet-stream.
        /// </summary>
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" },
            { ".htm", "text/html" },
            { ".js", "application/javascript" },
            { ".css", "text/css" },
            { ".json", "application/json" },
            { ".xml", "text/xml" },
            { ".txt", "text/plain" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" },
            { ".svg", "image/svg+xml" },
            { ".ico", "image/x-icon" },
            { ".mp3", "audio/mpeg" },
            { ".mp4", "video/mp4" },
            { ".woff", "application/font-woff" },
            { ".ttf", "application/x-font-ttf" },
        };

        /// <summary>
        /// Null means there is nothing to serve. Both GetResponseHeaders and ReadResponse branch on
        /// it to choose 404 or data.
        /// </summary>
        private FileStream stream;
        private string mimeType;

        /// <summary>
        /// Always continues and returns true, even for a missing file, so that CEF goes on to ask
        /// for headers and receives the 404.
        /// </summary>
        protected override bool ProcessRequest(CefRequest request, CefCallback callback)
        {
            string file = GetFile(request.Url);
            if (file != null && File.Exists(file))
            {
                stream = File.OpenRead(file);
                string type;
                // Path.GetExtension of "a/b.JS" is ".JS", which matches ".js" because the comparer
                // ignores case.
                mimeType = MimeTypes.TryGetValue(Path.GetExtension(file), out type) ? type : "application/octet-stream";
            }
            callback.Continue();
            return true;
        }

        /// <summary>
        /// The full path of the file a URL names, or null when the URL names none of the folders
        /// or its path leaves the folder.
        /// </summary>
        private static string GetFile(string url)
        {
            try
            {
                var uri = new Uri(url);
                string path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
                string root;
                if (uri.Scheme == "xxt" && uri.Host == "www" && path.StartsWith(AssetBookPrefix))
                {
                    root = FileSystem.BooksPath;
                    path = path.Substring(AssetBookPrefix.Length);
                }
                else if (uri.Scheme == "xxt" && uri.Host == "www")
                {
                    root = FileSystem.WWWPath;
                }
                else if (uri.Scheme == "xxt" && uri.Host == "book")
                {
                    root = FileSystem.BooksPath;
                }
                else if (uri.Scheme == "mmx" && uri.Host == "book")
                {
                    // As Lib.Downloads unpacks lessons: Documents/秒秒学/<book>/<lesson>.
                    root = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + "秒秒学";
                }
                else
                {
                    return null;
                }
                // The trailing separator makes the prefix test exact. A root "C:\Books\" does not
                // match "C:\BooksOld\x".
                root = Path.GetFullPath(root + Path.DirectorySeparatorChar);
                string full = Path.GetFullPath(FileSystem.Combine(root, path));
                // A path whose ".." segments climb out of root resolves outside it, fails this
                // test and gives null.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch (Exception)
            {
                // A malformed URL or invalid path characters end up here, and the request is
                // answered with 404.
                return null;
            }
        }

        protected override void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl)
        {
            redirectUrl = null;
            if (stream != null)
            {
                response.Status = 200;
                response.StatusText = "OK";
                response.MimeType = mimeType;
                // The whole file length is announced up front, so ReadResponse has to deliver
                // exactly that many bytes.
                responseLength = stream.Length;
            }
            else
            {
                response.Status = 404;
                response.StatusText = "Not Found";
                response.MimeType = "text/plain";
                responseLength = 0;
            }
        }

        protected override bool ReadResponse(Stream response, int bytesToRead, out int bytesRead, CefCallback callback)
        {
            bytesRead = 0;
            if (stream == null)
            {
                return false;
            }
            // CEF says how many bytes it can take per call. One buffer of that size is filled from
            // the file and written to its stream.
            byte[] buffer = new byte[bytesToRead];
            bytesRead = stream.Read(buffer, 0, bytesToRead);
            if (bytesRead == 0)
            {
                // At end of file the stream is closed and false is returned, which tells CEF the
                // response is complete.
                Cancel();
                return false;
            }
            response.Write(buffer, 0, bytesRead);
            return true;
        }

        /// <summary>
        /// No cookies are sent with, or stored from, these local responses.
        /// </summary>
        protected override bool CanGetCookie(CefCookie cookie)
        {
            return false;
        }

        protected override bool CanSetCookie(CefCookie cookie)
        {
            return false;
        }

        protected override void Cancel()
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
        }
    }
}
