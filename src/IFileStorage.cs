/*
 * Abstracts opening a file for reading and setting a file's last write time.
 */
using System;
using System.IO;

public interface IFileStorage
	{
	void SetWriteTime(string path, DateTime updatedDate);
	Stream OpenRead(string path);
	}
