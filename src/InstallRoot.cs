/*
 * Manages a base directory that holds one subfolder per product version plus a version file whose
 * main key records a chosen version. Each version folder carries a summary file of key=value lines
 * naming the version and its executable; ProductRegistration writes it and InstalledVersion reads
 * it back. InstalledVersions and GetInstalledVersion build InstalledVersion objects from subfolder
 * names, and the private SettingsFile class does all reading and writing of both files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Represents a thin layer that manages the crude structure of install directories
/// </summary>
public class InstallRoot
{
	private const string c_prodSummaryFile = "DravidorProductSummary.txt";
	private const string c_versionFile = "version.txt";

	private readonly string _baseDir;

	public InstallRoot(string baseDir)
	{
		_baseDir = baseDir;
	}

	public string BaseDirectory => _baseDir;

	public string MainSetting
	{
		get
		{
			// Any failure while reading yields null, and a missing file or key also gives null.
			try { return SettingsFile.Load(Path.Combine(_baseDir, c_versionFile)).GetValue("main"); } catch { return null; }
		}
		set
		{
			// The file is loaded first so that its other keys survive the rewrite.
			var p = SettingsFile.Load(Path.Combine(_baseDir, c_versionFile));
			p.SetValue("main", value);
			p.Save();
		}
	}

	public InstalledVersion[] InstalledVersions
	{
		get
		{
			var lst = new List<InstalledVersion>();
			foreach (var dir in Directory.GetDirectories(_baseDir))
			{
				var name = Path.GetFileName(dir);
				// Only folder names that Version can parse count, such as 1.2.3; a name like 5 or
				// tmp is skipped.
				if (Version.TryParse(name, out var v))
				{
					// A folder whose summary cannot be read is left out instead of failing the
					// whole listing.
					try { lst.Add(new InstalledVersion(this, name)); } catch { /* not OK */ }
				}
			}
			return lst.ToArray();
		}
	}

	public ProductRegistration Register(string ver, string exe)
	{
		return new ProductRegistration(this, ver, exe);
	}

	/// <summary>
	/// If previous installation got corrupted, we should remove the version file to recover.
	/// </summary>
	public static void RemoveVersionFile(string dir)
	{
		if(File.Exists(Path.Combine(dir, c_versionFile)))
			File.Delete(Path.Combine(dir, c_versionFile));
	}

	public InstalledVersion GetInstalledVersion(string ver, bool mustExist)
	{
		var info = new InstalledVersion(this, ver);
		// Without mustExist the object is returned unchecked, even for a folder that does not
		// exist.
		if (mustExist)
		{
			try
			{
				// The summary must name exactly the requested version string and an executable
				// that exists on disk.
				if (info.Version != ver)
					return null;
				if (info.ExecutablePath == null || !File.Exists(info.ExecutablePath))
					return null;
			}
			catch
			{
				return null;
			}
		}

		return info;
	}

	private class SettingsFile
	{
		private readonly string _path;

		public static SettingsFile Load(string path)
		{
			var file = new SettingsFile(path);
			if (File.Exists(path))
			{
				foreach (var line in File.ReadAllLines(path))
				{
					int idx = line.IndexOf('=');
					// Lines without '=' or starting with it are skipped, as are entries whose key
					// or value is empty after trimming; a repeated key keeps its last value.
					if (idx > 0)
					{
						var key = line.Substring(0, idx).Trim();
						var value = line.Substring(idx + 1).Trim();
						if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
							file.SetValue(key, value);
					}
				}
			}
			return file;
		}

		private Dictionary<string, string> _values = new Dictionary<string, string>();

		public SettingsFile(string path)
		{
			_path = path;
		}

		public void Save()
		{
			// An empty path means nothing is written.
			if (string.IsNullOrEmpty(_path))
				return;
			// The whole file is replaced with the current entries, one key=value line each.
			using (var writer = new StreamWriter(_path))
			{
				foreach (var kv in _values)
					writer.WriteLine(kv.Key + "=" + kv.Value);
			}
		}

		public void SetValue(string key, string value)
		{
			_values[key] = value;
		}

		public string GetValue(string key)
		{
			if (!_values.TryGetValue(key, out var value))
				return null;
			return value;
		}
	}

	/// <summary>
	/// An installation that was created but whose integrity was not yet checked
	/// </summary>
	public class ProductRegistration
	{
		public readonly string Version;
		private readonly string _exe;
		public readonly string folder;
		public readonly InstallRoot owner;

		public string ExePath => Path.Combine(folder, _exe);

		public ProductRegistration(InstallRoot appDir, string ver, string exe)
		{
			owner = appDir;
			Version = ver;
			_exe = exe;
			// The folder is the version name under the base directory, the same place
			// InstalledVersion looks.
			folder = Path.Combine(appDir._baseDir, ver);
		}

		public void WriteSummary()
		{
			// Loading first keeps any other keys already present in an existing summary.
			var p = SettingsFile.Load(Path.Combine(folder, c_prodSummaryFile));
			p.SetValue("version", Version);
			p.SetValue("exe", _exe);
			p.Save();
		}
	}

	/// <summary>
	/// An installation that was definitely more or less reliable
	/// </summary>
	public class InstalledVersion
	{
		private readonly SettingsFile _propsFile;
		public readonly string Folder;
		public readonly string VersionName;

		public string Version => _propsFile.GetValue("version");

		public string ExeName => _propsFile.GetValue("exe");

		public string ExecutablePath
		{
			get
			{
				var e = ExeName;
				return e != null ? Path.Combine(Folder, e) : null;
			}
		}

		public InstalledVersion(InstallRoot parent, string version)
		{
			Folder = Path.Combine(parent._baseDir, version);
			VersionName = version;
			_propsFile = SettingsFile.Load(Path.Combine(Folder, c_prodSummaryFile));
		}

		/// <summary>
		/// Cleanup is blocked by the mere presence of the marker file, whatever it contains.
		/// </summary>
		public bool PreventsAutoCleanup => File.Exists(Path.Combine(Folder, "PreventAutoCleanup.txt"));
	}
}
