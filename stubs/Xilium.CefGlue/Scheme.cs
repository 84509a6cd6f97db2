// Stand-in for Xilium.CefGlue (CEF), written for GaldaVex: not the real library. Requests,
// responses, scheme handlers, and fetching a document: through the handler a registered scheme
// factory makes, else through System.Net.WebRequest (so WebRequest.DefaultWebProxy applies).
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Xilium.CefGlue
{
    public enum CefErrorCode
    {
        None = 0,
        Failed = -2,
        Aborted = -3,
        TimedOut = -7,
        ConnectionFailed = -104,
        NameNotResolved = -105,
        InvalidUrl = -300,
        UnknownUrlScheme = -302,
    }

    public enum CefNavigationType { LinkClicked, FormSubmitted, BackForward, Reload, FormResubmitted, Other }

    public sealed class CefRequest
    {
        private NameValueCollection _headers = new NameValueCollection();

        internal CefRequest(string url)
        {
            Url = url;
        }

        public string Url { get; set; }

        public NameValueCollection GetHeaderMap() => new NameValueCollection(_headers);

        public void SetHeaderMap(NameValueCollection headers)
        {
            _headers = new NameValueCollection(headers);
        }
    }

    public sealed class CefResponse
    {
        internal CefResponse()
        {
        }

        public int Status { get; set; }
        public string StatusText { get; set; }
        public string MimeType { get; set; }
    }

    public sealed class CefCookie
    {
    }

    // Tells the stand-in that a resource handler's step is done (Continue) or failed (Cancel).
    public sealed class CefCallback
    {
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private volatile bool _canceled;

        internal CefCallback()
        {
        }

        public void Continue()
        {
            _done.Set();
        }

        public void Cancel()
        {
            _canceled = true;
            _done.Set();
        }

        internal bool Wait(Func<bool> stopped)
        {
            while (!_done.WaitOne(50))
            {
                if (stopped())
                    return false;
            }
            return !_canceled;
        }
    }

    public abstract class CefSchemeHandlerFactory
    {
        protected internal abstract CefResourceHandler Create(CefBrowser browser, CefFrame frame, string schemeName, CefRequest request);
    }

    // Called in order on the browser's own loading thread: ProcessRequest, GetResponseHeaders, ReadResponse until false.
    public abstract class CefResourceHandler
    {
        // True, then callback.Continue() once the headers are ready; false cancels.
        protected internal abstract bool ProcessRequest(CefRequest request, CefCallback callback);

        protected internal abstract void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl);

        // True with bytesRead above 0: data; true with 0: callback.Continue() comes later; false: the end.
        protected internal abstract bool ReadResponse(Stream response, int bytesToRead, out int bytesRead, CefCallback callback);

        /// <summary>
        /// Resource.Fetch never calls either cookie method, whereas CEF asks these before it sends
        /// or stores each cookie.
        /// </summary>
        protected internal abstract bool CanGetCookie(CefCookie cookie);

        protected internal abstract bool CanSetCookie(CefCookie cookie);

        protected internal abstract void Cancel();
    }

    // What a load got: a document (Html), a download, or an error.
    internal sealed class Resource
    {
        public string Url;
        public CefErrorCode Error;
        public string ErrorText;
        public bool Download;
        public string Html;

        public static Resource Failure(string url, CefErrorCode error, string text) => new Resource { Url = url, Error = error, ErrorText = text };

        // Text, or a type that is not a file: an attachment or any other type is a download.
        private static bool IsDocument(string mimeType, string disposition)
        {
            var mime = (mimeType ?? "").ToLowerInvariant();
            return !(disposition ?? "").TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase)
                && (mime.Length == 0 || mime.StartsWith("text/") || mime.Contains("html") || mime.Contains("xml") || mime.Contains("json") || mime.Contains("javascript"));
        }

        public static Resource Fetch(CefBrowser browser, CefFrame frame, CefRequest request, Func<bool> stopped)
        {
            Uri uri;
            if (!Uri.TryCreate(request.Url, UriKind.Absolute, out uri))
                return Failure(request.Url, CefErrorCode.InvalidUrl, "ERR_INVALID_URL");
            if (uri.Scheme == "about")
                return new Resource { Url = request.Url, Html = "" };
            var factory = CefRuntime.FindFactory(uri.Scheme, uri.Host);
            return factory != null ? FromHandler(factory.Create(browser, frame, uri.Scheme, request), request.Url, request, stopped) : FromWeb(browser, uri, request);
        }

        private static Resource FromHandler(CefResourceHandler handler, string url, CefRequest request, Func<bool> stopped)
        {
            if (handler == null)
                return Failure(url, CefErrorCode.UnknownUrlScheme, "ERR_UNKNOWN_URL_SCHEME");
            var aborted = Failure(url, CefErrorCode.Aborted, "ERR_ABORTED");
            var callback = new CefCallback();
            if (!handler.ProcessRequest(request, callback) || !callback.Wait(stopped))
            {
                handler.Cancel();
                return aborted;
            }
            var response = new CefResponse { Status = 200 };
            long length;
            string redirect;
            // Neither length nor redirect is used, so a redirect is not followed and reading runs
            // until ReadResponse returns false. CEF follows redirectUrl and, when responseLength
            // is not -1, stops after that many bytes.
            handler.GetResponseHeaders(response, out length, out redirect);
            // A response that is not a document is cancelled and reported as a download without
            // its data being read. CEF reads that data through this handler into the download.
            if (!IsDocument(response.MimeType, null))
            {
                handler.Cancel();
                return new Resource { Url = url, Download = true };
            }
            var body = new MemoryStream();
            var buffer = new byte[65536];
            int read;
            while (handler.ReadResponse(new MemoryStream(buffer, true), buffer.Length, out read, callback = new CefCallback()))
            {
                body.Write(buffer, 0, read);
                if (read == 0 && !callback.Wait(stopped))
                {
                    handler.Cancel();
                    return aborted;
                }
            }
            return new Resource { Url = url, Html = Encoding.UTF8.GetString(body.ToArray()) };
        }

        // A server's error page is a document too; only a failed exchange is an error.
        private static Resource FromWeb(CefBrowser browser, Uri uri, CefRequest request)
        {
            WebResponse response;
            try
            {
                var web = WebRequest.Create(uri);
                var http = web as HttpWebRequest;
                if (http != null)
                {
                    http.UserAgent = CefRuntime.Settings?.UserAgent;
                    http.Headers.Add(request.GetHeaderMap());
                }
                browser.CurrentRequest = web;
                response = web.GetResponse();
            }
            catch (WebException e) when (e.Response == null)
            {
                var code = e.Status == WebExceptionStatus.RequestCanceled ? CefErrorCode.Aborted
                    : e.Status == WebExceptionStatus.NameResolutionFailure || e.Status == WebExceptionStatus.ProxyNameResolutionFailure ? CefErrorCode.NameNotResolved
                    : e.Status == WebExceptionStatus.ConnectFailure ? CefErrorCode.ConnectionFailed
                    : e.Status == WebExceptionStatus.Timeout ? CefErrorCode.TimedOut : CefErrorCode.Failed;
                return Failure(request.Url, code, e.Message);
            }
            catch (WebException e)
            {
                response = e.Response;
            }
            catch (NotSupportedException e)
            {
                return Failure(request.Url, CefErrorCode.UnknownUrlScheme, e.Message);
            }
            catch (Exception e)
            {
                return Failure(request.Url, CefErrorCode.Failed, e.Message);
            }
            finally
            {
                browser.CurrentRequest = null;
            }
            using (response)
            {
                var url = response.ResponseUri?.ToString() ?? request.Url;
                if (!uri.IsFile && !IsDocument(response.ContentType, response.Headers["Content-Disposition"]))
                    return new Resource { Url = url, Download = true };
                var body = new MemoryStream();
                try
                {
                    response.GetResponseStream().CopyTo(body);
                }
                catch (Exception e)
                {
                    return Failure(request.Url, CefErrorCode.Failed, e.Message);
                }
                var charset = Regex.Match(response.ContentType ?? "", @"charset=""?([\w-]+)", RegexOptions.IgnoreCase);
                Encoding encoding;
                try
                {
                    encoding = charset.Success ? Encoding.GetEncoding(charset.Groups[1].Value) : Encoding.UTF8;
                }
                catch (ArgumentException)
                {
                    encoding = Encoding.UTF8;
                }
                return new Resource { Url = url, Html = encoding.GetString(body.ToArray()) };
            }
        }

        public static string TitleOf(string html)
        {
            var match = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var title = match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : "";
            return title.Length > 0 ? title : null;
        }

        // The document's text: tags, scripts and styles stripped, a line per block.
        public static string TextOf(string html)
        {
            var text = Regex.Replace(html, @"<(script|style|title)\b[^>]*>.*?</\1\s*>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"<(br|/p|/div|/h\d|/li|/tr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, @"<[^>]*>", ""));
            var lines = new StringBuilder();
            foreach (var line in text.Split('\n'))
            {
                var trimmed = Regex.Replace(line, @"\s+", " ").Trim();
                if (trimmed.Length > 0)
                    lines.Append(trimmed).Append("\r\n");
            }
            return lines.ToString();
        }
    }
}
