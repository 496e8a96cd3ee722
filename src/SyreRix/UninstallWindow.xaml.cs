/*
 * Drives an uninstall window whose nested model loads an installation job from
 * App.UninstallJobFile and checks that the job's destination is the job file's folder or that
 * folder's parent. Uninstall goes through each subdirectory of the destination: it closes that
 * subdirectory's main executable with unregister flags, waits for the file to unlock, and deletes
 * the subdirectory. It then removes the job file, the version file and, if empty, the install
 * folder. Errors from loading or uninstalling go to ReportException, which re-enables the window
 * and exposes the full exception text. After a successful run, closing the window launches an
 * embedded script with the running executable's path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using Path = System.IO.Path;

using MelriLor.Shared;

namespace SyreRix
{
	public partial class UninstallWindow : Window
	{
		public class ModelImpl : INotifyPropertyChanged
		{
			private InstallationJob _UninstallJob;

			public bool SelfDeletePending { get; private set; }

			public ModelImpl()
			{
				try
				{
					var fileName = App.UninstallJobFile ?? throw new Exception("Missing uninstall job");
					_UninstallJob = InstallationJob.Load(fileName);

					var destination = Path.GetFullPath(_UninstallJob.DestinationDirectory);
					var jobFolder = Path.GetFullPath(Path.GetDirectoryName(fileName));
					// Full paths are compared so the job file may sit directly in the destination
					// or one folder below it; with destination C:\A, a job at C:\A\v1\job passes
					// through the parent check.
					if (destination != jobFolder && destination != Path.GetDirectoryName(jobFolder))
						throw new Exception(fileName + " is not inside " + destination + " or its parent");
				}
				catch (Exception ex)
				{
					// The window still opens after a failed load; the problem appears through
					// Message and ErrorText.
					ReportException(ex);
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;
			void OnPropertyChanged(string name)
			{
				if(PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs(name));
			}

			private bool _IsReady = true;
			public bool IsReady { get { return _IsReady; } set { _IsReady = value; OnPropertyChanged("IsReady"); } }

			private string _Message;
			public string Message { get { return _Message; } set { _Message = value; OnPropertyChanged("Message"); } }

			private bool _CanUninstall = true;
			public bool CanUninstall { get { return _CanUninstall; } set { _CanUninstall = value; OnPropertyChanged("CanUninstall"); } }

			public bool HasError { get { return !string.IsNullOrEmpty(ErrorText); } }

			private string _ErrorText;
			public string ErrorText { get { return _ErrorText; } set { _ErrorText = value; OnPropertyChanged("ErrorText"); OnPropertyChanged("HasError"); } }

			/// <summary>
			/// Opens the file exclusively for read/write every 100 ms and returns true on the first
			/// success, meaning no other process holds it; a timeout of 2000 allows about 20
			/// attempts before returning false.
			/// </summary>
			async Task<bool> WaitForFileUnlocked(string fn, int timeout)
			{
				var start = DateTime.Now;
				while ((DateTime.Now - start).TotalMilliseconds < timeout)
				{
					try
					{
						using var s = new FileStream(fn, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
						return true;
					}
					catch
					{
						await Task.Delay(100);
					}
				}
				return false;
			}

			public async Task Uninstall()
			{
				try
				{
					IsReady = false;
					// A throw inside this loop stops it, so subdirectories handled earlier are
					// already deleted while later ones remain.
					foreach (var subdir in Directory.GetDirectories(_UninstallJob.DestinationDirectory))
					{
						Message = "Closing previous instances...";
						var fn = Path.Combine(subdir, ProductInfo.ProductSummary.MainExeName);
						if(File.Exists(fn))
						{
							var process = new Process();
							process.StartInfo.FileName = fn;
							process.StartInfo.Arguments = "--closeall " + (_UninstallJob.InstallForAllUsers ? "--unregister:all" : "--unregister:current");
							process.Start();
							await Task.Run(() => process.WaitForExit());
							// A nonzero exit code means the instances could not be closed, so the
							// subdirectory is not deleted.
							if(process.ExitCode != 0) {
								throw new Exception("Failed to close all instances of " + fn);
							}
							if(!await WaitForFileUnlocked(fn, 2000))
								throw new Exception(fn + " is still running and cannot be deleted");
						}

						Message = "Deleting " + Path.GetFileName(subdir) + "...";
						var deleter = new DirectoryDeleter(subdir);
						await Task.Run(deleter.Remove);
						// Paths that could not be removed are collected in FailedPaths, and any
						// leftover aborts the uninstall with the full list.
						if(deleter.FailedPaths.Length != 0)
							throw new Exception("Failed to delete " + subdir + ". The following items are remaining:\n" + string.Join("\n", deleter.FailedPaths));
					}
					File.Delete(App.UninstallJobFile);
					InstallRoot.RemoveVersionFile(Path.GetDirectoryName(App.UninstallJobFile));
					var installDir = Path.GetDirectoryName(App.UninstallJobFile);
					// The install folder is deleted only when nothing else remains in it.
					if(Directory.GetFileSystemEntries(installDir).Length == 0)
						Directory.Delete(installDir);
					Message = "CodeVROOM has been uninstalled!";
					// OnClosing reads this flag; CanUninstall is set to false because nothing is
					// left to uninstall.
					SelfDeletePending = true;
					CanUninstall = false;
					IsReady = true;
				}
				catch (Exception ex)
				{
					ReportException(ex);
				}
			}

			internal void ReportException(Exception ex)
			{
				Message = ex.Message;
				CanUninstall = true;
				IsReady = true;
				ErrorText = ex.ToString();
			}
		}

		public ModelImpl Model { get; } = new ModelImpl();

		public UninstallWindow()
		{
			InitializeComponent();
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);

			// The embedded resource is copied to a fresh temp file and run through wscript, with
			// the running executable's path passed as its argument.
			if(Model.SelfDeletePending)
			{
				using var s = typeof(UninstallWindow).Assembly.GetManifestResourceStream("SyreRix.DeleteUninstaller.vbs");

				var fn = Path.GetTempFileName();
				using(var out_s = new FileStream(fn, FileMode.Create))
					s.CopyTo(out_s);
				Process.Start("wscript", "//e:vbscript \"" + fn + "\" \"" + Environment.GetCommandLineArgs()[0] + "\"");
			}
		}

		private async void Uninstall_Click(object sender, RoutedEventArgs e)
		{
			// Model.Uninstall already reports its own errors; this catch handles anything that
			// escapes it, since an exception from an async void handler would otherwise be
			// rethrown outside any handler.
			try { await Model.Uninstall(); }
			catch (Exception ex) { Model.ReportException(ex); }
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
