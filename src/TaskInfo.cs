/*
 * Plain holder for a download's ID, URL, title, file name and directory; ID and URL start empty
 * while name and path start null.
 */
using System.IO;
public class TaskInfo
{
    private string id="";
    private string url="";
    private string filename;
    private string filepath;
    public string ID
    {
        get { return id; }
        set
        {
        	id=value;
        }
    }
    public string URL
    {
        get { return url; }
        set
        {
            url=value;
        }
    }
    public string Title
    {
        get; set;
    }
    public string FileName
    {
        get { return filename; }
        set {
        	filename=value;
        }
    }
    public string FilePath
    {
        get { return filepath; }
        set
        {
            filepath=value;
        }
    }
    public string FullName
    {
        // Concatenation turns a null part into nothing, e.g. a null path with a.txt gives the
        // separator followed by a.txt.
        get { return filepath + System.IO.Path.DirectorySeparatorChar + filename; }
    }
}
