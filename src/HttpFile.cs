/*
 * Fetches data over HTTP in two modes, each driven by async callbacks. SendRequest URL-encodes
 * form data, sends a GET or POST and hands the response to ResponseCallback. That callback picks a
 * text encoding from the Content-Type header and starts the ReadCallBack chain, which decompresses
 * each chunk, appends it to the buffered data, may look for a charset in the markup, and reports
 * through DataArrival. DownloadFile resumes into a ".partial" file with a Range request;
 * FileResponseCallback and FileReadCallBack write chunks and raise DownloadProgressChanged, and
 * DownloadFileComplete renames the file. All callbacks of one instance share the byte counters and
 * the IsWorking and IsCanceled flags.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Security.Cryptography;

/// <summary>
/// One instance carries one request or one download. The callbacks share its counters and buffers,
/// and allDone is set while no download runs: reset when one starts, set on every path that ends it.
/// </summary>
public class HttpFile : IDisposable
{
    #region 变量
    /// <summary>
    /// Size of every async read into rs.BufferRead and of the scratch buffers used when
    /// decompressing.
    /// </summary>
    private const int BUFFER_SIZE = 1024;
    private TaskInfo _taskinfo;
    /// <summary>
    /// Created signalled, so a wait made before any download returns at once.
    /// </summary>
    private ManualResetEvent allDone = new ManualResetEvent(true);
    /// <summary>
    /// Becomes true once a charset is found in the response header or in the markup, and stays
    /// true; ReadCallBack stops searching the body after that.
    /// </summary>
    private bool gotEncoding = false;
    private string _id = "";
    #endregion 变量

    #region 属性
    /// <summary>
    /// 请求Id
    /// </summary>
    public string ID
    {
        get { return _id; }
        private set { _id = value; }
    }
    /// <summary>
    /// 总字节数
    /// </summary>
    public long BytesTotal { get; private set; }
    /// <summary>
    /// 已下载字节数
    /// </summary>
    public long BytesDownload { get; private set; }
    /// <summary>
    /// 是否已取消
    /// </summary>
    public bool IsCanceled { get; set; }
    /// <summary>
    /// 是否正在工作
    /// </summary>
    public bool IsWorking { get; private set; }
    /// <summary>
    /// 请求开始时间
    /// </summary>
    public DateTime StartTime { get; private set; }
    /// <summary>
    /// 请求或下载数据
    /// </summary>
    public byte[] Data { get { return ReceivedData.ToArray(); } }
    /// <summary>
    /// 接收数据，用于获取缓存数据
    /// </summary>
    private MemoryStream ReceivedData = new MemoryStream();
    /// <summary>
    /// Raw, possibly compressed response bytes; ReceivedData holds the decompressed bytes that Data
    /// and the events decode.
    /// </summary>
    private MemoryStream ReceivedBytes = new MemoryStream();
    #endregion 属性

    #region 事件
    public event EventHandler<DataArrivalEventArgs> DataArrival;
    /// <summary>
    /// 触发DataArrival事件
    /// </summary>
    /// <param name="e"></param>
    private void OnDataArrival(DataArrivalEventArgs e)
    {
        if (this.DataArrival != null)
        {
            this.DataArrival(this, e);
        }
    }

    public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;
    /// <summary>
    /// 触发DownloadProgressChanged事件通知进度
    /// </summary>
    /// <param name="e"></param>
    private void OnDownloadProgressChanged(DownloadProgressChangedEventArgs e)
    {
        if (this.DownloadProgressChanged != null)
        {
            this.DownloadProgressChanged(this, e);
        }
    }
    #endregion 事件

    #region Http请求
    //请求编码
    private Encoding mRequestEncoding = Encoding.Default;
    //初始化
    public HttpFile(TaskInfo taskinfo)
    {
        // Starts true; DownloadFile clears it, so only a running download can see a cancel set by
        // CancelDownload.
        IsCanceled = true;
        IsWorking = false;
        // -1 means no length is known yet; ReadCallBack only treats a read as the last one when
        // the total is not -1.
        BytesTotal = -1;
        BytesDownload = 0;
        _taskinfo = taskinfo;
        ID = taskinfo.ID;
    }
    //析构
    ~HttpFile()
    {
        Dispose();
    }
    //回收资源
    public void Dispose()
    {
        ReceivedBytes.Dispose();
        ReceivedData.Dispose();
    }
    #endregion Http请求

    #region HTTP请求函数
    /// <summary>
    /// Http发送请求
    /// </summary>
    /// <param name="RequestURL">请求页面</param>
    /// <param name="RequestData">请求数据</param>
    /// <param name="RequestMethod">请求类型</param>
    /// <returns>请求ID</returns>
    public string SendRequest(string RequestURL, string RequestData, string RequestMethod)
    {
        StartTime = DateTime.Now;
        MD5 md5Hash = MD5.Create();
        // The ID is the MD5 of the URL plus the start time to the second, written as uppercase hex
        // with BitConverter's dashes removed, so it is 32 characters. The same URL sent twice
        // within one second gets the same ID.
        ID = BitConverter.ToString(md5Hash.ComputeHash(Encoding.UTF8.GetBytes(RequestURL + StartTime.ToString("yyyyMMddHHmmss")))).Replace("-", "");
        md5Hash.Clear();

        RequestState rs = new RequestState();

        #region 不URL安全
        // Encodes each piece between the separators ?, = and & but copies the separators
        // themselves. For example "a=b c&d=e" becomes "a=b+c&d=e", because WebUtility.UrlEncode
        // writes a space as '+'.
        if (RequestData != null)
        {
            int pos = 0;
            char[] separators = new char[] { '?', '=', '&' };
            while (pos < RequestData.Length)
            {
                int next = RequestData.IndexOfAny(separators, pos);
                if (next == -1)
                {
                    rs.RequestData.Append(WebUtility.UrlEncode(RequestData.Substring(pos)));
                    break;
                }
                rs.RequestData.Append(WebUtility.UrlEncode(RequestData.Substring(pos, next - pos))).Append(RequestData[next]);
                pos = next + 1;
            }
        }
        #endregion 不URL安全

        HttpWebRequest request;
        // The method name is compared without regard to case. For POST the body is written
        // synchronously through GetRequestStream before the async response is requested.
        if (RequestMethod.ToUpper() == "POST")
        {
            byte[] DataBytes = mRequestEncoding.GetBytes(rs.RequestData.ToString());
            request = (HttpWebRequest)HttpWebRequest.Create(RequestURL);
            request.ContentLength = DataBytes.Length;
            request.Method = RequestMethod;
            request.ContentType = "application/x-www-form-urlencoded";
            request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; User-agent: Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; http://bsalsa.com) ; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
            Stream stm = request.GetRequestStream();
            stm.Write(DataBytes, 0, DataBytes.Length);
            stm.Close();
        }
        else
        {
            // Without request data the URL is used unchanged; otherwise the encoded data is added
            // after a "?".
            string requestURI = rs.RequestData.Length == 0 ? RequestURL : RequestURL + "?" + rs.RequestData.ToString();
            request = (HttpWebRequest)WebRequest.Create(new Uri(requestURI));
            request.AllowAutoRedirect = true;
            request.Accept = "*/*";
            request.ContentLength = 0;
            request.ProtocolVersion = HttpVersion.Version11;
            request.KeepAlive = true;
            request.Headers.Add(HttpRequestHeader.AcceptCharset, "gb2312,utf-8");
            request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
            request.Headers.Add("Accept-Language", "zh-cn");//zh-cn
            request.Headers.Add("UA-CPU", "x86");
            request.Headers.Add("Accept-Encoding", "gzip, deflate");
        }

        rs.Request = request;
        // Returns as soon as the request is queued. The result comes back only through DataArrival
        // on a callback thread.
        request.BeginGetResponse(new AsyncCallback(ResponseCallback), rs);
        return ID;
    }

    /// <summary>
    /// http异步接收类
    /// </summary>
    /// <param name="ar"></param>
    private void ResponseCallback(IAsyncResult ar)
    {
        RequestState rs = (RequestState)ar.AsyncState;
        HttpWebRequest request = rs.Request;
        HttpWebResponse response = null;
        try
        {
            // If the server answers with an error status, EndGetResponse throws WebException. Its
            // Message is then added after the encoded request data, and that text is sent as a
            // finished result at 100 percent.
            response = (HttpWebResponse)request.EndGetResponse(ar);
        }
        catch (System.Net.WebException e)
        {
            if (e.Response != null)
            {
                e.Response.Close();
            }
            rs.RequestData.AppendLine("\r\n" + e.Message);
            OnDataArrival(new DataArrivalEventArgs(rs.RequestData.ToString(), true, ID, 100, rs.RequestData.ToString()));
            return;
        }

        // ContentLength is -1 when the server sends no length, and the cast keeps that -1.
        BytesTotal = (int)response.ContentLength;

        #region 判断编码
        // Captures everything after "charset=" up to a double quote. For "text/html;
        // charset=utf-8" it yields "utf-8".
        Regex regex = new Regex(@"charset\b\s*=\s*(?<charset>[^""]*)");
        string charset = String.Empty;
        // A match is taken only when "charset" comes after the first character of the content
        // type.
        if (response.ContentType.IndexOf("charset") > 0 && regex.IsMatch(response.ContentType))
        {
            charset = regex.Match(response.ContentType).Groups["charset"].Value;
        }

        if (charset != "")
        {
            Encoding rsEncoding = null;
            // An unknown charset name makes GetEncoding throw. That leaves gotEncoding false, so
            // ReadCallBack will try the markup instead.
            try { rsEncoding = Encoding.GetEncoding(charset); }
            catch { rsEncoding = null; }
            if (rsEncoding != null)
            {
                gotEncoding = true;
                rs.StreamEncoding = rsEncoding;
            }
        }
        #endregion 判断编码

        Stream ReceiveStream = response.GetResponseStream();
        rs.CommpressType = response.ContentEncoding;
        rs.ResponseStream = ReceiveStream;
        ReceiveStream.BeginRead(rs.BufferRead, 0, BUFFER_SIZE, new AsyncCallback(ReadCallBack), rs);
    }

    /// <summary>
    /// http异步读写请求
    /// </summary>
    /// <param name="asyncResult"></param>
    private void ReadCallBack(IAsyncResult asyncResult)
    {
        RequestState rs = (RequestState)asyncResult.AsyncState;
        Stream ReceiveStream = rs.ResponseStream;
        int read = 0;
        try
        {
            read = ReceiveStream.EndRead(asyncResult);
        }
        catch (System.Exception e)
        {
            // A dropped connection is reported as a failed response is, with its error message.
            ReceiveStream.Close();
            rs.RequestData.AppendLine("\r\n" + e.Message);
            OnDataArrival(new DataArrivalEventArgs(rs.RequestData.ToString(), true, ID, 100, rs.RequestData.ToString()));
            allDone.Set();
            return;
        }

        if (read > 0)
        {
            // When the length is unknown, or the body runs longer than stated, the total is pushed
            // 1000 bytes past what has arrived. This keeps the percent below 100: with no length,
            // a first read of 1024 gives a total of 2024 and reports 50.
            BytesDownload += read;
            if (BytesTotal < BytesDownload)
            {
                //无返回大小，即无Text.Length属性
                BytesTotal = BytesDownload + 1000;
            }

            // The raw chunk is stored and the stream rewound, so the whole buffer is decompressed
            // again from its start.
            ReceivedBytes.Write(rs.BufferRead, 0, read);
            ReceivedBytes.Position = 0;

            // For gzip or deflate this wraps ReceivedBytes with leaveOpen set, so closing the
            // wrapper does not close the buffer; any other encoding reads the buffer directly.
            Stream stm = this.GetDecompressStream(ReceivedBytes, rs.CommpressType);
            byte[] buffer = new byte[BUFFER_SIZE];
            int length = stm.Read(buffer, 0, buffer.Length);
            if (length > 0)
            {
                MemoryStream reMemStream = new MemoryStream();
                while (length > 0)
                {
                    reMemStream.Write(buffer, 0, length);
                    length = stm.Read(buffer, 0, buffer.Length);
                }

                // The full decompressed output is rebuilt each time, and only the bytes past what
                // ReceivedData already holds are appended.
                ReceivedData.Write(reMemStream.GetBuffer(), (int)ReceivedData.Length, (int)(reMemStream.Length - ReceivedData.Length));

                reMemStream.Close();
                reMemStream.Dispose();
            }

            if (!this.gotEncoding)
            {
                // Decodes all data so far with the current encoding and looks for a meta charset
                // or an XML encoding declaration.
                string msg = rs.StreamEncoding.GetString(this.Data);
                if (msg != "")
                {
                    string pattern = @"(<meta[^>]*charset=(?<charset>[^>'""]*)[\s\S]*?>)|(xml[^>]+encoding=(""|')*(?<charset>[^>'""]*)[\s\S]*?>)";
                    Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
                    Match match = regex.Match(msg);
                    if (match.Success)
                    {
                        // Any match ends the search, even when the captured name is empty or
                        // unknown. With content="text/html; charset=gb2312" the capture is
                        // "gb2312". With charset="utf-8" the quote right after "=" leaves the
                        // capture empty, so the encoding stays as it was.
                        this.gotEncoding = true;
                        string charset = (match.Captures.Count != 0) ? match.Result("${charset}") : "";
                        if (charset != "")
                        {
                            Encoding rsEncoding = null;
                            try { rsEncoding = Encoding.GetEncoding(charset); }
                            catch { rsEncoding = null; }
                            if (rsEncoding != null && !Object.Equals(rsEncoding, rs.StreamEncoding))
                            {
                                rs.StreamEncoding = rsEncoding;

                            }
                        }
                    }
                }
            }


            #region 进度改变
            // The end is detected only by an exact match with a known total. The estimated total
            // set above never matches, so in that case the end comes from a zero-byte read
            // instead.
            bool isAllDone = this.BytesTotal != -1 && this.BytesDownload == this.BytesTotal;
            // Decodes only the raw bytes of this read, not the decompressed data.
            string newtext = rs.StreamEncoding.GetString(rs.BufferRead, 0, read);
            if (isAllDone)
            {
                //触发进度改变事件
                this.OnDataArrival(new DataArrivalEventArgs(newtext, isAllDone, this.ID, 100, rs.StreamEncoding.GetString(this.Data)));

                ReceiveStream.Close();
                allDone.Set();
            }
            else
            {
                //触发进度改变事件
                this.OnDataArrival(new DataArrivalEventArgs(newtext, isAllDone, this.ID, (int)(this.BytesDownload * 100 / this.BytesTotal), null));

                // Each callback queues the next read only after this one has been handled, so only
                // one read is pending at a time.
                ReceiveStream.BeginRead(rs.BufferRead, 0, BUFFER_SIZE, new AsyncCallback(ReadCallBack), rs);
            }
            #endregion 进度改变
        }
        else
        {
            string alldata = "";
            // A body of one byte or less is reported as an empty string.
            if (this.Data.Length > 1)
            {
                alldata = rs.StreamEncoding.GetString(this.Data);
            }

            ReceiveStream.Close();

            //触发进度改变事件
            this.OnDataArrival(new DataArrivalEventArgs(alldata, true, this.ID, 100, alldata));

            allDone.Set();
        }
    }
    #endregion HTTP请求函数

    #region HTTP文件下载
    /// <summary>
    /// Returns 0 once the request is queued, 3 if a download already runs, 2 if the target file
    /// exists, 1 if the URL cannot form a request, 4 if the partial file cannot be opened and 5 if
    /// the request cannot be queued. On 0 the outcome arrives later through
    /// DownloadProgressChanged.
    /// </summary>
    public int DownloadFile()
    {
        // The flag is cleared before the checks, so even a call that returns early undoes an
        // earlier cancel.
        IsCanceled = false;
        if (IsWorking)
        {
            return 3;
        }
        if (File.Exists(_taskinfo.FullName))
        {
            return 2;
        }

        HttpWebRequest request;
        try
        {
            request = (HttpWebRequest)WebRequest.Create(_taskinfo.URL);
        }
        catch
        {
            return 1;
        }
        IsWorking = true;
        // Cleared only after the checks that return 1, 2 or 3, so those returns leave allDone set.
        allDone.Reset();

        StartTime = DateTime.Now;

        if (!Directory.Exists(_taskinfo.FilePath))
        {
            Directory.CreateDirectory(_taskinfo.FilePath);
        }
        //下载文件处理
        RequestState rs = new RequestState();
        try
        {
            // Append mode creates the file if it is missing and writes at its end, which lets a
            // download resume.
            FileStream MyFileStream = new FileStream(_taskinfo.FullName + ".partial", System.IO.FileMode.Append);
            if (MyFileStream.Length > 0)
            {
                BytesDownload = MyFileStream.Length;
                // For a partial file of 5000 bytes this asks for bytes 5000 onward, and the
                // counter starts at 5000.
                request.AddRange(MyFileStream.Length);
            }
            rs.FileSaveStream = MyFileStream;
        }
        catch (System.Exception)
        {
            //重设为初始状态
            lock (this)
            {
                IsWorking = false;
                if (rs.FileSaveStream != null)
                {
                    rs.FileSaveStream.Close();
                    rs.FileSaveStream.Dispose();
                }
            }
            // The three boolean flags mark completion, cancel and failure in that order. Failure
            // paths set only the third, the cancel path the second, DownloadFileComplete the
            // first, and progress reports none.
            OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(ID, false, false, true, BytesTotal, BytesDownload, StartTime, rs.Info));
            allDone.Set();
            return 4;
        }
        request.AllowAutoRedirect = true;
        request.Accept = "*/*";
        request.Method = "GET";
        request.ProtocolVersion = HttpVersion.Version11;
        request.KeepAlive = true;
        request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
        request.Headers.Add("Accept-Language", "zh-cn");
        request.Headers.Add("UA-CPU", "x86");

        // The task takes this instance's ID, so every event for this download carries the same ID.
        _taskinfo.ID = ID;

        rs.Info = _taskinfo;
        rs.Request = request;
        try
        {
            request.BeginGetResponse(new AsyncCallback(FileResponseCallback), rs);
        }
        catch
        {
            lock (this)
            {
                IsWorking = false;
                rs.FileSaveStream.Close();
                rs.FileSaveStream.Dispose();
            }
            OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(ID, false, false, true, BytesTotal, BytesDownload, StartTime, rs.Info));
            allDone.Set();
            return 5;
        }
        return 0;
    }

    private void FileResponseCallback(IAsyncResult ar)
    {
        RequestState rs = (RequestState)ar.AsyncState;
        HttpWebRequest request = rs.Request;
        HttpWebResponse response = null;
        try
        {
            response = (HttpWebResponse)request.EndGetResponse(ar);
        }
        catch (System.Exception e)
        {
            WebException we = e as WebException;
            if (we != null && we.Response != null)
            {
                we.Response.Close();
            }
            //重设为初始状态
            lock (this)
            {
                IsWorking = false;
                rs.FileSaveStream.Close();
                rs.FileSaveStream.Dispose();
            }
            OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(ID, false, false, true, BytesTotal, BytesDownload, StartTime, rs.Info));
            allDone.Set();
            return;
        }
        // A server that ignores Range answers 200 with the whole file, so the partial file starts over.
        if (BytesDownload > 0 && response.StatusCode != HttpStatusCode.PartialContent)
        {
            rs.FileSaveStream.Close();
            rs.FileSaveStream = new FileStream(_taskinfo.FullName + ".partial", System.IO.FileMode.Create);
            BytesDownload = 0;
        }
        // The total counts the resumed bytes too: 5000 on disk plus a 206 body of 3000 gives 8000.
        // With no length sent, ContentLength is -1, the total never equals the count, and the end
        // comes from a zero-byte read.
        BytesTotal = response.ContentLength + BytesDownload;
        // An empty body goes straight to completion, and the partial file is renamed as it stands.
        if (response.ContentLength == 0)
        {
            response.Close();
            rs.FileSaveStream.Close();
            rs.FileSaveStream.Dispose();
            this.DownloadFileComplete();
            return;
        }
        try
        {
            Stream ReceiveStream = response.GetResponseStream();
            rs.CommpressType = response.ContentEncoding;
            rs.ResponseStream = ReceiveStream;
            ReceiveStream.BeginRead(rs.BufferRead, 0, BUFFER_SIZE, new AsyncCallback(FileReadCallBack), rs);
        }
        catch (System.Exception)
        {
            //重设为初始状态
            lock (this)
            {
                IsWorking = false;
                rs.FileSaveStream.Close();
                rs.FileSaveStream.Dispose();
            }
            OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(ID, false, false, true, BytesTotal, BytesDownload, StartTime, rs.Info));
            allDone.Set();
            return;
        }
    }
    private void FileReadCallBack(IAsyncResult asyncResult)
    {
        bool isAllDone = false;
        RequestState rs = (RequestState)asyncResult.AsyncState;
        Stream ReceiveStream = rs.ResponseStream;
        int read = 0;
        try
        {
            read = ReceiveStream.EndRead(asyncResult);
        }
        catch (System.Exception)
        {
            //重设为初始状态
            lock (this)
            {
                IsWorking = false;
                ReceiveStream.Close();
                rs.FileSaveStream.Close();
                rs.FileSaveStream.Dispose();
            }
            OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(ID, false, false, true, BytesTotal, BytesDownload, StartTime, rs.Info));
            allDone.Set();
            return;
        }
        // The cancel flag is checked only after a read returns, so a cancel takes effect at the
        // next chunk. The chunk just read is dropped, not written.
        if (IsCanceled)
        {
            lock (this)
            {
                IsWorking = false;
                ReceiveStream.Close();
                ReceiveStream.Dispose();
                rs.FileSaveStream.Close();
                rs.FileSaveStream.Dispose();
            }
            OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(ID, false, true, false, BytesTotal, BytesDownload, StartTime, rs.Info));
            allDone.Set();
        }
        else if (read > 0)
        {
            BytesDownload += read;

            rs.FileSaveStream.Write(rs.BufferRead, 0, read);
            // When the count reaches the total, the stream is closed without waiting for a
            // zero-byte read.
            if (BytesTotal == BytesDownload)
            {
                isAllDone = true;
            }
            else
            {

                // A progress event follows every chunk except the last one.
                OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(ID, false, false, false, BytesTotal, BytesDownload, StartTime, rs.Info));
                //异步读取未完成部分
                try
                {
                    ReceiveStream.BeginRead(rs.BufferRead, 0, BUFFER_SIZE, new AsyncCallback(FileReadCallBack), rs);
                }
                catch (System.Exception)
                {
                    //重设为初始状态
                    lock (this)
                    {
                        IsWorking = false;
                        rs.FileSaveStream.Close();
                        rs.FileSaveStream.Dispose();
                    }
                    OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(ID, false, false, true, BytesTotal, BytesDownload, StartTime, rs.Info));
                    allDone.Set();
                    return;
                }
            }
        }
        else
        {
            isAllDone = true;
        }

        if (isAllDone)
        {
            ReceiveStream.Close();
            ReceiveStream.Dispose();
            rs.FileSaveStream.Close();
            rs.FileSaveStream.Dispose();
            DownloadFileComplete();
        }
    }

    private void DownloadFileComplete()
    {
        lock (this)
        {
            IsWorking = false;
            // The rename runs under the lock, with IsWorking already false. The loop then polls
            // every 200 ms until the target file exists, and the completion event fires only after
            // the lock is released.
            File.Move(_taskinfo.FullName + ".partial", _taskinfo.FullName);
            //文件移动需要额外的时间？否则会出现找不到文件的情况
            do
            {
                Thread.Sleep(200);
            } while (!File.Exists(_taskinfo.FullName));
        }
        OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(ID, true, false, false, BytesTotal, BytesDownload, StartTime, _taskinfo));
        allDone.Set();
    }

    /// <summary>
    /// The waiting thread deletes the partial file only after allDone is set, which every ending
    /// path does, so the file is not removed while still open. allDone stays set while no download
    /// runs, so then the wait returns at once. By then a completed download has already renamed its
    /// partial file.
    /// </summary>
    public void CancelDownload()
    {
        // The wait runs on its own thread, so the caller is not blocked while the download reaches
        // an ending path.
        Thread thread = new Thread(new ThreadStart(delegate
        {
            allDone.WaitOne();
            if (File.Exists(_taskinfo.FullName + ".partial"))
                File.Delete(_taskinfo.FullName + ".partial");
        }));
        thread.Start();
        // The flag is set after the thread starts. Either order works, because the thread does
        // nothing until allDone is signalled.
        this.IsCanceled = true;
    }
    #endregion HTTP文件下载

    #region HTTP下载解压缩

    /// <summary>
    /// 通过该函数将响应的数据自动解压为正常数据,直接就是网页Html流
    /// </summary>
    /// <param name="response"></param>
    /// <returns></returns>
    private Stream GetDecompressStream(HttpWebResponse response)
    {
        Stream decompressStream = null;
        try
        {
            // The content encoding is compared in lower case; any other value, or an exception
            // while wrapping, falls back to the plain response stream.
            if (response.ContentEncoding.ToLower() == "gzip")
            {
                decompressStream = new GZipStream(response.GetResponseStream(), CompressionMode.Decompress);
            }
            else if (response.ContentEncoding.ToLower() == "deflate")
            {
                decompressStream = new DeflateStream(response.GetResponseStream(), CompressionMode.Decompress);
            }
        }
        catch
        {
            decompressStream = null;
        }
        if (decompressStream != null)
        {
            return decompressStream;
        }
        //没有采用压缩
        return response.GetResponseStream();
    }

    /// <summary>
    /// 异步解压缩字符串
    /// </summary>
    /// <param name="b"></param>
    /// <param name="compresstype"></param>
    /// <returns></returns>
    private MemoryStream GetDecompressStream(byte[] b, string compresstype)
    {
        Stream decompressStream = null;
        try
        {
            // Matched with exact case. The whole compressed array is read through 1024-byte chunks
            // into a new MemoryStream; for other encodings the bytes are wrapped unchanged.
            if (compresstype == "gzip")
            {
                Stream ms = new MemoryStream(b);
                decompressStream = new GZipStream(ms, CompressionMode.Decompress, false);
            }
            else if (compresstype == "deflate")
            {
                decompressStream = new DeflateStream(new MemoryStream(b), CompressionMode.Decompress);
            }
        }
        catch
        {
            decompressStream = null;
        }

        if (decompressStream != null)
        {
            byte[] tempByte = new byte[BUFFER_SIZE];

            MemoryStream MStream = new MemoryStream();

            int rClen = decompressStream.Read(tempByte, 0, tempByte.Length);
            while (rClen > 0)
            {
                MStream.Write(tempByte, 0, rClen);
                rClen = decompressStream.Read(tempByte, 0, BUFFER_SIZE);
            }

            return MStream;
        }

        return new MemoryStream(b);
    }

    /// <summary>
    /// 异步解压缩网页流
    /// </summary>
    /// <param name="stm"></param>
    /// <param name="compresstype"></param>
    /// <returns></returns>
    private Stream GetDecompressStream(Stream stm, string compresstype)
    {
        Stream decompressStream = null;
        try
        {
            if (compresstype == "gzip")
            {
                // leaveOpen is true, so disposing the returned wrapper leaves stm open. For
                // encodings other than gzip or deflate, stm itself is returned.
                decompressStream = new GZipStream(stm, CompressionMode.Decompress, true);
            }
            else if (compresstype == "deflate")
            {
                decompressStream = new DeflateStream(stm, CompressionMode.Decompress, true);
            }
        }
        catch
        {
            decompressStream = null;
        }

        if (decompressStream != null)
        {
            return decompressStream;
        }

        return stm;
    }

    #endregion HTTP下载解压缩
}
