/*
 * Starts the application on a background thread by loading a bundle assembly from a given
 * directory, checking that its public key token matches the launcher's, and invoking its
 * MelriLor.EntryPoint.BackgroundInit method with a dictionary of startup values. The bundle
 * reports progress through a callback, which StartupLauncher maps onto an array of LoadingStage
 * objects; their IsLoaded changes raise PropertyChanged so a bound view can follow them.
 * LauncherArguments builds the command lines for register and install runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Reflection;
using System.Threading;
using MelriLor.Shared;
using System.ComponentModel;

public static class LauncherArguments
{
	public const string RegisterSwitch = "--register";
	public const string InstallSwitch = "--install";
	public const string RegisterArgument = RegisterSwitch;
	public const string LogSwitch = "--log";

	/// <summary>
	/// Produces the register switch followed by both directories in double quotes, for example
	/// --register "base" "img".
	/// </summary>
	public static string BuildRegisterArguments(string installBaseDir, string imageDir)
	{
		return $"{RegisterArgument} \"{installBaseDir}\" \"{imageDir}\"";
	}

	/// <summary>
	/// The log and register switches are appended only when asked for; with imageDir img,
	/// logFileName a.log and regDeps true the result is --install "img" --log "a.log" --register.
	/// </summary>
	public static string BuildInstallArguments(string imageDir, string logFileName, bool regDeps)
	{
		var s = $"{InstallSwitch} \"{imageDir}\"";
		if (logFileName != null)
			s += $" {LogSwitch} \"{logFileName}\"";
		if (regDeps)
			s += $" {RegisterSwitch}";
		return s;
	}
}

public class StartupLauncher
{
	public const string InstallJobFileName = "InstallJob.xml";
	public const string BundleFileName = "MelriLorBundle.dll";

	/// <summary>
	/// When set before loading starts, it is passed to the bundle under the InitializationHook key.
	/// </summary>
	public static Action<object> InitializationHook;
	private readonly bool _measureDisplayTime;

	private readonly LoadingStage[] _loadingStages;
	private StringBuilder _loadLog = new StringBuilder();

	public readonly int StageCount = 8;

	public StartupLauncher(bool measureDisplayTime)
	{
		_loadLog.AppendLine($"[{(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds:f0} msec]: Creating launcher");
		// With display timing the array holds two sets of StageCount stages, 16 for the default of
		// 8, and progress from the bundle lands in the second set (see SetProgress).
		_loadingStages = Enumerable.Range(0, measureDisplayTime ? StageCount * 2 : StageCount).Select(_ => new LoadingStage()).ToArray();
		_measureDisplayTime = measureDisplayTime;
	}

	private void BackgroundThreadBody(Window mainWindow, string bundlePath, string resourcesPath = null, bool tmpCleanup = false)
	{
		try
		{
			_loadLog.AppendLine($"[{(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds:f0} msec]: Starting background load");
			var bundleFullPath = Path.Combine(bundlePath, BundleFileName);
			AssemblyResolver.RegisterResolveHandlers(bundleFullPath);
			var asm = Assembly.LoadFrom(bundleFullPath);

			// A missing token is treated as empty, so an unsigned launcher skips the check, while
			// a signed launcher rejects an unsigned bundle or one signed with another key.
			var bundleToken = asm.GetName().GetPublicKeyToken() ?? new byte[0];
			var launcherToken = mainWindow.GetType().Assembly.GetName().GetPublicKeyToken() ?? new byte[0];
			if(launcherToken.Length > 0 && !launcherToken.SequenceEqual(bundleToken))
				throw new Exception($"Invalid public key token on {asm.Location}");

			var libLoader = asm.GetType("MelriLor.EntryPoint").GetMethod("BackgroundInit");
			// The first stage is reported only after the bundle is loaded, its token checked and
			// its entry method found.
			SetProgress(null, 1);

			// The job file is looked for in the parent of the bundle directory; when it is absent
			// the bundle receives a null InstallationJobFile.
			var path = Path.GetFullPath(Path.Combine(bundlePath, "..", InstallJobFileName));
			if (!File.Exists(path))
				path = null;

			var args = new Dictionary<string, object>
			{
					["Window"] = mainWindow,
					["BaseDir"] = bundlePath,
					["InstallationJobFile"] = path,
					["LoadLog"] = _loadLog,
					["ProgressCallback"] = new Action<string, int>(SetProgress),
					["ProgressStageCount"] = StageCount,
					["IsTemporaryDir"] = tmpCleanup
			};
			if (resourcesPath != null)
				args["ResourcesDir"] = resourcesPath;
			if (InitializationHook != null)
				args["InitializationHook"] = InitializationHook;
			libLoader.Invoke(null, new[] { args });
		}
		catch (Exception ex) when (ErrorOccurred != null)
		{
			// Because of the filter, an exception is caught only while a handler is subscribed;
			// otherwise it leaves the thread body uncaught.
			ErrorOccurred?.Invoke(ex);
		}
	}

	public event Action<Exception> ErrorOccurred;

	public void StartBackgroundLoad(Window mainWindow, string bundlePath, string resourcesPath, bool tmpCleanup)
	{
		// Each call starts a new thread, and no reference to it is kept.
		new Thread(() => BackgroundThreadBody(mainWindow, bundlePath, resourcesPath, tmpCleanup)).Start();
	}

	public LoadingStage[] LoadingStages => _loadingStages;

	private void SetProgress(string desc, int stage)
	{
		// Negative stage numbers are ignored rather than clearing progress.
		if (stage < 0)
			return;
		// With display timing, reported stage numbers are offset by StageCount into the second half.
		CompleteProgress(_measureDisplayTime ? stage + StageCount : stage);
	}

	/// <summary>
	/// Marks every stage with an index below loadedCount as loaded and all others as not loaded, so
	/// progress can also move back; loadedCount 3 sets indices 0 to 2.
	/// </summary>
	private void CompleteProgress(int loadedCount)
	{
		for (int i = 0; i < LoadingStages.Length; i++)
			LoadingStages[i].IsLoaded = loadedCount > i;
	}

	public void ConfigureSplashWindow(Window w)
	{
		w.ResizeMode = ResizeMode.NoResize;
		w.AllowsTransparency = true;
		w.WindowStyle = WindowStyle.None;
	}

	public void SetLoadedStages(int current)
	{
		CompleteProgress(current);
	}

	public void CompleteLoading()
	{
		CompleteProgress(LoadingStages.Length);
	}

	public class LoadingStage : ILoadingStage, INotifyPropertyChanged
	{
		private bool _loaded;

		public bool IsLoaded { get => _loaded; set { _loaded = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoaded))); } }

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
