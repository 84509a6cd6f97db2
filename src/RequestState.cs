using System;
using System.Text;
using System.IO;
using System.Net;
public class RequestState
{
	/// <summary>
	/// Each asynchronous read fills at most this many bytes of BufferRead.
	/// </summary>
	private const int BUFFER_SIZE = 1024;   // File read block size
	private string _CommpressType = "";//压缩类型
	public StringBuilder RequestData;       // Holds the response data
	public byte[] BufferRead;               // Temporary read buffer
	public HttpWebRequest Request;          // Reference to the request object
	public Stream ResponseStream;           // Response stream
	public Stream FileSaveStream;			// File save stream
	private object info;
	private Encoding _encoding = Encoding.Default;//默认使用Enconding.Default
	public object Info
	{
		get { return info; }
		set { info = value; }
	}
	public RequestState()
	{
		BufferRead = new byte[BUFFER_SIZE];
		RequestData = new StringBuilder("");
		Request = null;
		ResponseStream = null;
		FileSaveStream = null;
	}
	public string CommpressType
	{
		get { return _CommpressType; }
		// Stored in lower case so comparisons against the compression type need not care about
		// case.
		set { _CommpressType = value.ToLower(); }
	}
	public Decoder StreamDecode
	{
		get
		{
			// A new Decoder is returned on each read of this property, so a caller must keep one
			// instance to carry partial characters across buffers.
			return StreamEncoding.GetDecoder();
		}
	}
	public Encoding StreamEncoding
	{
		get { return _encoding; }
		set
		{
			//使用默认值
			if (value == null)
			{
				_encoding = Encoding.Default;
				return;
			}
			_encoding = value;
		}
	}
}
