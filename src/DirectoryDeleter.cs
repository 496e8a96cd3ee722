/*
 * Deletes a directory tree depth first, clearing read-only flags. Instead of throwing, it records
 * every file or folder that could not be removed.
 */
using System;
using System.Collections.Generic;
using System.IO;

public class DirectoryDeleter
	{
	private string m_RootDir;
	private List<string> m_FailedPaths = new List<string>();

	public DirectoryDeleter(string root)
		{
		m_RootDir = root;
		}

	/// <summary>
	/// loop the directory tree and delete subdirs/files
	/// </summary>
	public void Remove()
		{
		_DeleteAllDirs(m_RootDir);
		}

	private void _DeleteAllDirs(string fileDir)
		{

		string[] files = Directory.GetFiles(fileDir);
		foreach(string file in files)
			{
			try
				{ // delete the file directly
				var fi=new FileInfo(file);
        		if((fi.Attributes & FileAttributes.ReadOnly)==FileAttributes.ReadOnly)
					fi.Attributes = FileAttributes.Normal;
				File.Delete(file);
				}
			catch(Exception)
				{
				// A failed file does not stop the rest of the tree from being processed.
				m_FailedPaths.Add(file);
				}
			}

		string[] dirs = Directory.GetDirectories(fileDir);
		foreach(string dir in dirs)
			{
			_DeleteAllDirs(dir);
			}

		try
			{
			// A folder still holding an undeletable file fails here and is recorded too.
			// FailedPaths can therefore list both the file and every folder above it.
			Directory.Delete(fileDir);
			}
		catch(Exception)
			{
			m_FailedPaths.Add(fileDir);
			}
		}

	public string[] FailedPaths
		{
		get
			{
			return m_FailedPaths.ToArray();
			}
		}
	}
