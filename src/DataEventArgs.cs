/*
 * Holds two event payloads for reporting work in progress. One carries received text, a completion
 * flag, an ID, a progress number, and either a final result string or an attached object. The
 * other carries byte counts, status flags and a start time from which it derives a percentage.
 * Constructors fix every value except Info, which handlers of either class may replace.
 */
using System;

/// <summary>  
/// 创建自定事件提供数据  
/// </summary>  
public class DataArrivalEventArgs : System.EventArgs
{
    private int mProgress = 0;  //进度  
    private string mRecievedData;   //接收到的数据  
    /// <summary>
    /// Set only by the first constructor, and left null when the object overload is used.
    /// </summary>
    private string finalResult;
    private bool mIsComplete;   //是否完成  
    private string mID = "";
    private object info;
    /// <summary>  
    /// 构造函数  
    /// </summary>  
    /// <param name="Data">传入的数据</param>  
    /// <param name="Complete">是否完成</param>  
    public DataArrivalEventArgs(string Data, bool Complete, string id, int progress, string result = null)
    {
        this.mRecievedData = Data;
        this.mIsComplete = Complete;
        this.mID = id;
        this.mProgress = progress;
        this.finalResult = result;
    }
    /// <summary>
    /// This overload attaches an object instead of a final result. A fifth argument typed string,
    /// or a bare null literal, binds to the more specific string overload instead, so Info is then
    /// set only through its setter.
    /// </summary>
    public DataArrivalEventArgs(string Data, bool Complete, string id, int progress, object taskinfo)
    {
        this.mRecievedData = Data;
        this.mIsComplete = Complete;
        this.mID = id;
        this.mProgress = progress;
        this.info = taskinfo;
    }
    public int Progress
    {
        get { return mProgress; }
    }
    /// <summary>  
    /// 接收到的数据属性  
    /// </summary>  
    public string RecievedData
    {
        get { return mRecievedData; }
    }
    public string FinalResult
    {
        get { return finalResult; }
    }
    /// <summary>  
    /// 是否完成属性  
    /// </summary>  
    public bool IsComplete
    {
        get { return mIsComplete; }
    }
    /// <summary>
    /// 附加object
    /// </summary>
    public object Info
    {
        get { return info; }
        set { info = value; }
    }
    public string ID
    {
        get { return mID; }
    }
}
public class DownloadProgressChangedEventArgs : EventArgs
{
    private object info;
	public object Info
	{
		get { return info; }
		set { info = value; }
	}

	/// <summary>
	/// 进度百分比(-1:还不知道文件有多大；> 0,，0~100)
	/// </summary>
	public int PercentComplete
	{
		get
		{
			// Zero or negative totals mean the size is unknown and give -1. Otherwise the Int64
			// product is divided with truncation, e.g. 512 of 2048 bytes gives 51200 / 2048 = 25.
			if (TotalBytes <= 0)
				return -1;
			return (int)((ReceivedBytes * 100) / TotalBytes);
		}
	}

	public bool IsComplete { get; private set; }
	public bool IsCanceled { get; private set; }
	public bool IsError { get; private set; }

	public string ID { get; private set; }

	public Int64 TotalBytes { get; private set; }
    public Int64 ReceivedBytes { get; private set; }

    public DateTime StartTime { get; private set; }

	public DownloadProgressChangedEventArgs(string id, bool iscomplete, bool iscanceled, bool iserror, Int64 totalbytes, Int64 receivedbytes, DateTime starttime, object taskinfo)
        {
            ID = id;
            IsComplete = iscomplete;
            IsCanceled = iscanceled;
            IsError = iserror;
            TotalBytes = totalbytes;
            info = taskinfo;
            ReceivedBytes = receivedbytes;
            StartTime = starttime;
        }
}
