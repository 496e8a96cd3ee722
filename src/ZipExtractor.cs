/*
 * Extracts a tar archive, read from a stream that has already been un-gzipped, into a folder.
 * Plain ustar and GNU entries are handled: folders are created and files written, overwriting
 * existing ones; other kinds of entry are skipped. Progress is raised for each entry and for each
 * block written, and the CopyStatistics, when one is given, counts what was extracted.
 */
using System;
using System.IO;
using System.Text;

public delegate void ExtractProgressHandler(bool isFolder, string path, long position, long total, int folderTitleIdx, int fileTitleIdx);

public class ZipExtractor
	{
	private const int BlockSize = 512;
	private readonly Stream m_Stream;
	private readonly string m_TargetDir;
	private readonly CopyStatistics m_Statistics;

	// folderTitleIdx and fileTitleIdx are where the parent folder's name and the entry's own name
	// start in path.
	public event ExtractProgressHandler Progress;

	public ZipExtractor(Stream stream, string targetDir, CopyStatistics statistics)
		{
		m_Stream = stream;
		m_TargetDir = targetDir;
		m_Statistics = statistics;
		}

	public void Extract(bool skipExisting, bool testOnly)
		{
		var header = new byte[BlockSize];
		var buffer = new byte[64 * 1024];
		// The archive ends with an empty block, or where the stream ends.
		while(ReadFully(header, BlockSize) && header[0] != 0)
			{
			string name = ReadString(header, 0, 100);
			// A ustar header keeps the start of a long path in its prefix field.
			if(ReadString(header, 257, 6) == "ustar" && header[345] != 0)
				name = ReadString(header, 345, 155) + "/" + name;
			long size = Convert.ToInt64(ReadString(header, 124, 12).Trim(), 8);
			char kind = (char)header[156];
			string path = Path.Combine(m_TargetDir, name);
			bool isFile = kind == '0' || kind == '\0', isFolder = kind == '5';
			int fileTitleIdx = name.TrimEnd('/').LastIndexOf('/') + 1;
			int folderTitleIdx = fileTitleIdx > 1 ? name.LastIndexOf('/', fileTitleIdx - 2) + 1 : 0;

			if(isFolder)
				{
				if(!testOnly) Directory.CreateDirectory(path);
				if(m_Statistics != null) m_Statistics.DirectoryCount++;
				Progress?.Invoke(true, name, 0, 0, folderTitleIdx, fileTitleIdx);
				}
			bool write = isFile && !testOnly && !(skipExisting && File.Exists(path));
			if(write) Directory.CreateDirectory(Path.GetDirectoryName(path));
			if(isFile)
				{
				if(m_Statistics != null) { m_Statistics.FileCount++; m_Statistics.TotalBytes += size; }
				Progress?.Invoke(false, name, 0, size, folderTitleIdx, fileTitleIdx);
				}

			// The data is padded to whole blocks; entries of other kinds are read past unused.
			using(var output = write ? new FileStream(path, FileMode.Create, FileAccess.Write) : null)
				{
				long padded = (size + BlockSize - 1) / BlockSize * BlockSize;
				for(long position = 0; position < padded; )
					{
					int count = (int)Math.Min(buffer.Length, padded - position);
					if(!ReadFully(buffer, count))
						throw new EndOfStreamException(name + " is cut short in the archive");
					output?.Write(buffer, 0, (int)Math.Min(count, size - position));
					position += count;
					if(isFile) Progress?.Invoke(false, name, Math.Min(position, size), size, folderTitleIdx, fileTitleIdx);
					}
				}
			}
		}

	private bool ReadFully(byte[] buffer, int count)
		{
		int done = 0, read;
		while(done < count && (read = m_Stream.Read(buffer, done, count - done)) > 0)
			done += read;
		return done == count;
		}

	private static string ReadString(byte[] block, int offset, int length)
		{
		int end = Array.IndexOf(block, (byte)0, offset, length);
		return Encoding.UTF8.GetString(block, offset, (end < 0 ? offset + length : end) - offset);
		}
	}
