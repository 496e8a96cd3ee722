/*
 * Marks a temporary folder as in use and deletes it once nobody holds it. CreateLock keeps
 * TempDir.lck open with the current process id inside, and no other exclusive open can succeed
 * until that handle is disposed. DeleteTempDirIfPossible relies on this to tell a live folder from
 * an abandoned one. CleanStaleDirectories sweeps matching temp folders. LockWatcher waits for the
 * locking process to exit, or polls every second, then deletes the folder and shuts the app down.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using System.Threading;


static public class TempDirLock
	{
	public const string LockFileName="TempDir.lck";

	public static IDisposable CreateLock(string dir)
		{
		// FileShare.Read lets others read the id but refuses any exclusive or writing open while
		// the stream lives.
		var lockStm=new FileStream(Path.Combine(dir,LockFileName), FileMode.Create, FileAccess.ReadWrite, FileShare.Read/*observers*/ );
		var pid=System.Text.Encoding.UTF8.GetBytes( Process.GetCurrentProcess().Id.ToString() );
		lockStm.Write(pid,0,pid.Length);
		lockStm.Flush();

		return lockStm;	//caller will later dispose this
		}

	public static void CleanStaleDirectories(string tempName)
		{
		try
			{
			// Folders without a lock file are skipped, and locked ones survive the sweep.
			foreach(var path in Directory.GetDirectories(Path.GetTempPath(), tempName+"-*" )) //check all the instances, even if  we don't have arguments
				{
				try
					{
					if(!File.Exists(Path.Combine(path, LockFileName))) continue;

					DeleteTempDirIfPossible(path);	//no-op if we can't open lock files for write
					}
					catch {}
				}
			}
			catch {} //GetDirectories could throw
		}

	static bool DeleteTempDirIfPossible(string path)
			{
			try
				{
				var sentinelPath=Path.Combine(path, LockFileName);
				// FileShare.None succeeds only when no other handle is open, so a live lock throws
				// and returns false. The sentinel stays open while the contents are cleared, and
				// the folder itself is deleted after it closes.
				using(var stm=new FileStream(sentinelPath, FileMode.Open, FileAccess.Read, FileShare.None))
					{
					foreach(var file in Directory.GetFiles(path))
						if(file!=sentinelPath)
							File.Delete(file);

					foreach(var dir in Directory.GetDirectories(path))
						{
						Directory.Delete(dir, true);
						}
					}
				Directory.Delete(path,true);	//tmpDir was successfully locked
				return true;
				}
			catch
				{
				return false;	//may fail to lock if sentinel is not there, or locked by another thread, or the curr process died immediately after creating it
				}
			}


	static int? ReadPidFromLock(string tmpDir)
		{
		try
			{
			var path = Path.Combine(tmpDir, LockFileName);
			if(!File.Exists(path)) return null;

			// ReadWrite sharing is needed because the lock holder keeps write access. Content such
			// as 1234 gives 1234, and anything unparsable gives null.
			using(var fs=new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite /*OpenRead*/ ))	//assuming that either we successfully read or will fail to open for write
				{
				using(var reader=new StreamReader(fs))
					{
					var content=reader.ReadToEnd();
					int pid;
					if(int.TryParse(content, out pid))
						return pid;
					}
				}
			}
			catch
				{
				}

		return null;
		}


	internal static object CreateLockWatcher(SyreRix.App app, string tempDir)
		{
		try
			{
			if(!File.Exists(Path.Combine(tempDir, LockFileName)))	//this may mean previous installation instance crashed while still holding its tempDir, which is safe to cleanup since we were able to enumerate it
				return null;

			return new LockWatcher(app, tempDir);
			}
		catch
			{
			}
		// Reached only when checking for the lock file throws.
		app.Shutdown();
		return null;
		}

	class LockWatcher
		{
		private SyreRix.App m_App;
		private string tempDir;
		private DispatcherTimer m_TempDirExistanceWatchdogTimer;


		public LockWatcher(SyreRix.App app, string tempDir)
			{
			this.m_App = app;

			this.tempDir=tempDir;

			// A missing, unparsable or already-exited process id leaves process null, so the
			// watcher falls back to polling.
			Process process=null;
			try
				{
				var pid=ReadPidFromLock(tempDir);
				if(pid==null)
					throw new Exception("Unknown locking pid");

				process =System.Diagnostics.Process.GetProcessById(pid.Value);
				}
				catch
				{

				}


			if(process!=null)	//if we can determine launching process from the same package as us
				new Thread(() =>
					{
					try
						{
						process.WaitForExit(); //will wait until parent process exit, then clear our temp files
						m_App.Dispatcher.BeginInvoke((Action) (() => UnregisterSelf(false) ));
						}
						catch
						{
						// If waiting fails, falls back to the one-second polling watchdog.
						m_App.Dispatcher.BeginInvoke((Action) (() => UnregisterSelf(true) ));
						}
					}
					) { IsBackground = true }.Start();	//background, so the app can exit while the locking process still runs
			else    //assume we are the only instance from this temp dir, so that we can just check its persistence
				UnregisterSelf(true);	//start monitoring
			}


		void UnregisterSelf(bool watchdog)
			{
			// This DispatcherTimer constructor starts the timer at once, ticking on the current
			// dispatcher.
			if(watchdog)
				m_TempDirExistanceWatchdogTimer=new DispatcherTimer(TimeSpan.FromSeconds(1),DispatcherPriority.Normal,OnWatchdogTimer,Dispatcher.CurrentDispatcher);
			else
				{
				// The result is ignored, so shutdown follows whether or not the folder was
				// removed.
				DeleteTempDirIfPossible(tempDir);
				m_TempDirExistanceWatchdogTimer?.Stop();
				this.m_App.Shutdown();
				}
			}


		void OnWatchdogTimer(object sender, EventArgs args)
			{
			// Keeps ticking until the lock can be taken exclusively, meaning its owner has
			// released it.
			if(DeleteTempDirIfPossible(tempDir))
				{
				m_TempDirExistanceWatchdogTimer?.Stop();
				this.m_App.Shutdown();
				}
			}
		}
	}
