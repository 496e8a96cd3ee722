/// <summary>
/// Holds counters for files, folders, errors and total bytes.
/// </summary>
public class CopyStatistics
	{
	public int FileCount;
	public int DirectoryCount;
	public int ErrorCount;
	public long TotalBytes;

	public CopyStatistics()
		{
		}
	}
