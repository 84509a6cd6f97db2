// Stand-in for Xilium.CefGlue (CEF), written for GaldaVex: not the real library. Requests,
// responses, scheme handlers, and the fetching of a document (a registered scheme's handler, or
// System.Net.WebRequest for the rest).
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

    public enum CefNavigationType
    {
        LinkClicked,
        FormSubmitted,
        BackForward,
        Reload,
        FormResubmitted,
        Other,
    }

    public sealed class CefRequest
    {
        private NameValueCollection _headers = new NameValueCollection();

        internal CefRequest(string url)
        {
            Url = url;
            Method = "GET";
        }

        public string Url { get; set; }
        public string Method { get; set; }

        public NameValueCollection GetHeaderMap()
        {
            return new NameValueCollection(_headers);
        }

        public void SetHeaderMap(NameValueCollection headers)
        {
            _headers = new NameValueCollection(headers);
        }
    }

    public sealed class CefResponse
    {
        private NameValueCollection _headers = new NameValueCollection();

        internal CefResponse()
        {
            Status = 200;
        }

        public int Status { get; set; }
        public string StatusText { get; set; }
        public string MimeType { get; set; }

        public string GetHeader(string name)
        {
            return _headers[name];
        }

        public NameValueCollection GetHeaderMap()
        {
            return new NameValueCollection(_headers);
        }

        public void SetHeaderMap(NameValueCollection headers)
        {
            _headers = new NameValueCollection(headers);
        }
    }

    public sealed class CefCookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
    }

    /// <summary>Tells the stand-in that a resource handler's asynchronous step is done.</summary>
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

        /// <summary>False when canceled or when the load was stopped first.</summary>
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

    public abstract class CefResourceHandler
    {
        /// <summary>True to go on: then callback.Continue() once the headers are there; false cancels.</summary>
        protected internal abstract bool ProcessRequest(CefRequest request, CefCallback callback);

        protected internal abstract void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl);

        /// <summary>True with bytesRead > 0 for data, true with 0 and a later callback.Continue() to wait; false at the end.</summary>
        protected internal abstract bool ReadResponse(Stream response, int bytesToRead, out int bytesRead, CefCallback callback);

        protected internal abstract bool CanGetCookie(CefCookie cookie);

        protected internal abstract bool CanSetCookie(CefCookie cookie);

        protected internal abstract void Cancel();
    }

    /// <summary>What a navigation fetched: a document, a download, a redirect, or an error.</summary>
    internal sealed class Resource
    {
        public string Url;
        public CefErrorCode Error;
        public string ErrorText;
        public string Redirect;
        public bool Download;
        public string Html;

        public static Resource Failure(string url, CefErrorCode error, string text)
        {
            return new Resource { Url = url, Error = error, ErrorText = text };
        }

        public static bool IsDocument(string mimeType, string disposition)
        {
            if (disposition != null && disposition.TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
                return false;
            var mime = (mimeType ?? "").ToLowerInvariant();
            return mime.Length == 0 || mime.StartsWith("text/") || mime.Contains("html") || mime.Contains("xml")
                || mime.Contains("json") || mime.Contains("javascript");
        }

        public static Resource Fetch(CefBrowser browser, CefFrame frame, CefRequest request, Func<bool> stopped)
        {
            Uri uri;
            if (!Uri.TryCreate(request.Url, UriKind.Absolute, out uri))
                return Failure(request.Url, CefErrorCode.InvalidUrl, "ERR_INVALID_URL");
            if (uri.Scheme == "about")
                return new Resource { Url = request.Url, Html = "" };
            var factory = CefRuntime.FindFactory(uri.Scheme, uri.Host);
            if (factory != null)
                return FromHandler(factory.Create(browser, frame, uri.Scheme, request), request, stopped);
            return FromWeb(browser, uri, request);
        }

        private static Resource FromHandler(CefResourceHandler handler, CefRequest request, Func<bool> stopped)
        {
            var url = request.Url;
            if (handler == null)
                return Failure(url, CefErrorCode.UnknownUrlScheme, "ERR_UNKNOWN_URL_SCHEME");
            var callback = new CefCallback();
            if (!handler.ProcessRequest(request, callback) || !callback.Wait(stopped))
            {
                handler.Cancel();
                return Failure(url, CefErrorCode.Aborted, "ERR_ABORTED");
            }
            var response = new CefResponse();
            long length;
            string redirect;
            handler.GetResponseHeaders(response, out length, out redirect);
            if (!string.IsNullOrEmpty(redirect))
                return new Resource { Url = url, Redirect = redirect };
            if (!IsDocument(response.MimeType, response.GetHeader("Content-Disposition")))
            {
                handler.Cancel();
                return new Resource { Url = url, Download = true };
            }
            var body = new MemoryStream();
            var buffer = new byte[65536];
            while (true)
            {
                int read;
                callback = new CefCallback();
                if (!handler.ReadResponse(new MemoryStream(buffer, true), buffer.Length, out read, callback))
                    break;
                if (read > 0)
                    body.Write(buffer, 0, read);
                else if (!callback.Wait(stopped))
                {
                    handler.Cancel();
                    return Failure(url, CefErrorCode.Aborted, "ERR_ABORTED");
                }
            }
            return new Resource { Url = url, Html = Encoding.UTF8.GetString(body.ToArray()) };
        }

        private static Resource FromWeb(CefBrowser browser, Uri uri, CefRequest request)
        {
            WebRequest web;
            try
            {
                web = WebRequest.Create(uri);
            }
            catch (NotSupportedException)
            {
                return Failure(request.Url, CefErrorCode.UnknownUrlScheme, "ERR_UNKNOWN_URL_SCHEME");
            }
            web.Method = request.Method;
            var http = web as HttpWebRequest;
            var headers = request.GetHeaderMap();
            if (http != null)
            {
                foreach (string name in headers)
                {
                    switch (name.ToLowerInvariant())
                    {
                        case "accept":
                            http.Accept = headers[name];
                            break;
                        case "user-agent":
                            http.UserAgent = headers[name];
                            break;
                        case "referer":
                            http.Referer = headers[name];
                            break;
                        default:
                            try
                            {
                                http.Headers[name] = headers[name];
                            }
                            catch (ArgumentException)
                            {
                            }
                            break;
                    }
                }
                if (string.IsNullOrEmpty(http.UserAgent) && CefRuntime.Settings != null)
                    http.UserAgent = CefRuntime.Settings.UserAgent;
            }
            browser.CurrentRequest = web;
            WebResponse response;
            try
            {
                response = web.GetResponse();
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    return Failure(request.Url, ErrorOf(e.Status), e.Message);
                response = e.Response;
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
                var url = response.ResponseUri == null ? request.Url : response.ResponseUri.ToString();
                if (!uri.IsFile && !IsDocument(response.ContentType, response.Headers["Content-Disposition"]))
                    return new Resource { Url = url, Download = true };
                var body = new MemoryStream();
                try
                {
                    response.GetResponseStream().CopyTo(body);
                }
                catch (Exception e)
                {
                    return Failure(request.Url, e is WebException ? ErrorOf(((WebException)e).Status) : CefErrorCode.Failed, e.Message);
                }
                return new Resource { Url = url, Html = EncodingOf(response.ContentType).GetString(body.ToArray()) };
            }
        }

        private static CefErrorCode ErrorOf(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.RequestCanceled:
                    return CefErrorCode.Aborted;
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return CefErrorCode.NameNotResolved;
                case WebExceptionStatus.ConnectFailure:
                    return CefErrorCode.ConnectionFailed;
                case WebExceptionStatus.Timeout:
                    return CefErrorCode.TimedOut;
                default:
                    return CefErrorCode.Failed;
            }
        }

        private static Encoding EncodingOf(string contentType)
        {
            var match = Regex.Match(contentType ?? "", @"charset=""?([\w-]+)", RegexOptions.IgnoreCase);
            try
            {
                return match.Success ? Encoding.GetEncoding(match.Groups[1].Value) : Encoding.UTF8;
            }
            catch (ArgumentException)
            {
                return Encoding.UTF8;
            }
        }

        /// <summary>The document's &lt;title&gt;, or null.</summary>
        public static string TitleOf(string html)
        {
            var match = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var title = match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : "";
            return title.Length > 0 ? title : null;
        }

        /// <summary>The document's text: tags, scripts and styles stripped, one line per block.</summary>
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
