/*
 * Installs the bundled application. ExtractApplicationAsync first checks that the target
 * executable is not locked. On a worker thread it then unpacks the embedded Application.tgz into
 * the version folder, reports coarse progress, and refreshes uninstall.exe in the parent folder.
 * InstallProductAsync runs that extraction, writes the request summary, and then removes older
 * installed versions unless they are the main setting, newer, or pinned. FindInstalledJob finds an
 * existing installation through the App Paths registry entries and loads its job file, and
 * Unregister deletes the entry of the current user or of all users.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO.Compression;
using SyreRix;

public static class AppInstaller
	{
	public const string InstallJobFileName = "InstallJob.xml";
	public const string UninstallerFileName = "uninstall.exe";
	const string AppPathsKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths\";

	static MelriLor.Shared.InstallationJob ReadRegInstallInfo(string path)
		{
		if(path == null) return null;
		// The job file sits two levels above the registered path: C:\Apps\X\1.0\bin gives
		// C:\Apps\X\InstallJob.xml.
		var xml_path = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(path)), InstallJobFileName);
		if(!File.Exists(xml_path)) return null;
		return MelriLor.Shared.InstallationJob.Load(xml_path);
		}

	public static MelriLor.Shared.InstallationJob FindInstalledJob(MelriLor.Shared.InstallableProductSummary product)
		{
		try
			{
			// The per-user entry is tried before the machine-wide one, and the first job found
			// wins. Registry or load errors are swallowed, leaving null.
			foreach(var hive in new[]{ Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
				{
				try
					{
					using(var k = hive.OpenSubKey(AppPathsKey + product.MainExeName))
						{
						var ret = ReadRegInstallInfo(k?.GetValue("Path") as string);
						if(ret != null) return ret;
						}
					}
				catch { }
				}
			}
		catch { }

		return null;
		}

	public static void Unregister(MelriLor.Shared.InstallableProductSummary product, bool allUsers)
		{
		// A missing entry counts as removed; a denied deletion throws to the caller.
		var hive = allUsers ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
		hive.DeleteSubKeyTree(AppPathsKey + product.MainExeName, false);
		}

	public static Task ExtractApplicationAsync(string dir, Action<int> onProgress, int progressPieCount)
		{
		int progressPie = 0;
		Directory.CreateDirectory(dir);
		var mainpath = Path.Combine(dir, ProductInfo.ProductSummary.MainExeName);
		// This check runs before the task starts, so a locked executable throws straight to the
		// caller rather than faulting the returned task.
		if(File.Exists(mainpath))
			{
			try
				{
				using(var fcheck = new FileStream(mainpath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } //try to open file exclusively to check locks
				}
			catch
				{
				throw new Exception(mainpath + " running and cannot be overwritten");
				}
			}

		return Task.Run(
		() =>
		{
using(var stm=SyreRix.App.GetResourceAssembly().GetManifestResourceStream("Application.tgz"))
{
using(var gzipStream = new GZipStream(stm, CompressionMode.Decompress))
{
ZipExtractor extractor = new ZipExtractor(gzipStream, dir, null);
extractor.Progress += (isfolder, path, position, total, folder_title_idx, file_title_idx) =>
	{
	// Progress follows the compressed bytes read from the resource, scaled to progressPieCount.
	// Position 512 of 2048 with 100 pieces gives 25, and only increases are reported.
	var pos_pie=(int)((stm.Position * progressPieCount) / stm.Length);
	if(pos_pie>progressPie)
		onProgress?.Invoke(progressPie=pos_pie);
	};
extractor.Extract(false, false);
}
	}

		// Runs on the same worker thread, after the archive has been fully extracted.
		ExtractUninstaller(dir);
		});
		}

	static void CopyFilesRecursively(string sourcePath, string targetPath)
		{
        Directory.CreateDirectory(targetPath);

        foreach(string file in Directory.GetFiles(sourcePath))
			{
			// Files ending in Launcher.dll are skipped, and every other file overwrites any
			// existing copy.
			if(file.EndsWith("Launcher.dll")) continue;
			File.Copy(file, Path.Combine(targetPath, Path.GetFileName(file)),true);
			}

        foreach(string directory in Directory.GetDirectories(sourcePath))
			{
            string target = Path.Combine(targetPath, Path.GetFileName(directory));
            CopyFilesRecursively(directory, target);
			}
		}

	public static async Task InstallProductAsync(InstallRoot.ProductRegistration request, Action<int> onProgress, int progressPieCount)
		{
		await ExtractApplicationAsync(request.folder, onProgress, progressPieCount);
		request.WriteSummary();

		await Task.Run(() =>
			{
			InstallRoot root = request.owner;
			string mainSetting = root.MainSetting;
			foreach(InstallRoot.InstalledVersion old_v in root.InstalledVersions)
				{
				if(old_v.VersionName == mainSetting || old_v.VersionName == request.Version) continue;
				try
					{
					// A version newer than the one just installed is kept, so 3.0 survives
					// installing 2.1. Names that fail to parse fall through and are treated as
					// removable.
					if(System.Version.Parse(old_v.VersionName) > System.Version.Parse(request.Version)) continue;
					}
				catch { }

				if(old_v.PreventsAutoCleanup) continue;

				var exe_path = old_v.ExecutablePath;
				if(exe_path != null)
					{
					try
						{
						if(File.Exists(exe_path))
							{
							using(var fcheck = new FileStream(exe_path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } //try to open file exclusively to check locks
							File.Delete(exe_path);
							}
						}
					catch
						{
						// A locked old executable skips this version entirely, so a running copy
						// keeps its folder.
						continue;
						}
					}

				try
					{
					// Anything that cannot be removed is left behind, and errors here are ignored.
					DirectoryDeleter deleter = new DirectoryDeleter(old_v.Folder);
					deleter.Remove();
					}
					catch {}
				}
			});
		}

		static void ExtractUninstaller(string targetDir)
			{
			// extract uninstaller from resources if it's newer
			string uninstallPath = Path.Combine(Path.GetDirectoryName(targetDir), UninstallerFileName);
			Version installedUninstallerVersion = new Version(0, 0, 0, 0);
			try
				{
				if(File.Exists(uninstallPath))
					installedUninstallerVersion = System.Reflection.AssemblyName.GetAssemblyName(uninstallPath).Version;
				}
			catch { }
			if(typeof(SyreRix.App).Assembly.GetName().Version >= installedUninstallerVersion)
				{
				using(Stream uninstaller = SyreRix.App.GetResourceAssembly().GetManifestResourceStream("uninstall.gz"))
					{
					// The whole decompressed uninstaller is buffered in memory and then written in
					// a single call.
					var ms = new MemoryStream();
					using(var zip = new GZipStream(uninstaller, CompressionMode.Decompress))
						{
						byte[] buffer = new byte[1024 * 1024];
						while (true)
							{
							int count = zip.Read(buffer, 0, buffer.Length);
							if(count == 0) break;

							ms.Write(buffer, 0, count);
							}
						}

					File.WriteAllBytes(uninstallPath, ms.ToArray());
					}
				}
			}
	}
