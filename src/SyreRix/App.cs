using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace SyreRix
{
    /// <summary>
    /// Picks the role of this start: the temp-folder watcher, the uninstaller, the launcher or the
    /// setup. Direct requests are handled by HandleDirectArgs before any App exists.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// InstallJob.xml beside the running uninstall.exe, or null when there is none.
        /// </summary>
        public static string UninstallJobFile { get; private set; }

        // Held for the life of the process: the watcher of a temp install root, or its lock.
        private object _lockWatcher;
        private IDisposable _tempDirLock;

        /// <summary>
        /// The assembly that embeds Application.tgz and uninstall.gz: this exe itself.
        /// </summary>
        public static Assembly GetResourceAssembly() => typeof(App).Assembly;

        /// <summary>
        /// Handles --closeall, --unregister:current and --unregister:all. Returns true when one was
        /// given; a failure leaves a non-zero exit code, which the uninstaller reads.
        /// </summary>
        public static bool HandleDirectArgs()
        {
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            bool closeAll = args.Contains(CommandLineArgs.CloseAllArgument);
            bool unregisterCurrent = args.Contains(CommandLineArgs.UnregisterCurrentArgument);
            bool unregisterAll = args.Contains(CommandLineArgs.UnregisterAllArgument);
            if (!closeAll && !unregisterCurrent && !unregisterAll)
                return false;

            try
            {
                if (closeAll)
                    CloseOtherInstances();
                if (unregisterCurrent)
                    AppInstaller.Unregister(ProductInfo.ProductSummary, false);
                if (unregisterAll)
                    AppInstaller.Unregister(ProductInfo.ProductSummary, true);
            }
            catch (Exception)
            {
                Environment.ExitCode = 1;
            }
            return true;
        }

        private static void CloseOtherInstances()
        {
            var current = Process.GetCurrentProcess();
            foreach (var process in Process.GetProcessesByName(current.ProcessName).Where(p => p.Id != current.Id))
            {
                process.CloseMainWindow();
                if (!process.WaitForExit(10000))
                    throw new Exception("Process " + process.Id + " did not close");
            }
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var exePath = GetResourceAssembly().Location;
            var exeDir = Path.GetDirectoryName(exePath);
            try
            {
                if (e.Args.Length == 1 && File.Exists(Path.Combine(e.Args[0], TempDirLock.LockFileName)))
                {
                    // The watcher has no window; LockWatcher shuts the app down once the folder is gone.
                    _lockWatcher = TempDirLock.CreateLockWatcher(this, e.Args[0]);
                    if (_lockWatcher == null)
                        Shutdown();
                }
                else if (string.Equals(Path.GetFileName(exePath), AppInstaller.UninstallerFileName, StringComparison.OrdinalIgnoreCase))
                {
                    var jobFile = Path.Combine(exeDir, AppInstaller.InstallJobFileName);
                    UninstallJobFile = File.Exists(jobFile) ? jobFile : null;
                    new UninstallWindow().Show();
                }
                else if (File.Exists(Path.Combine(exeDir, StartupLauncher.BundleFileName)))
                {
                    var (launcher, splash) = ShowSplash(false);
                    launcher.StartBackgroundLoad(splash, exeDir, null, false);
                }
                else
                    await StartSetup(exePath);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Installs this version into the installation found, or into a new temp install root
        /// that a second start of this exe deletes after this process exits, then loads the bundle.
        /// </summary>
        private async Task StartSetup(string exePath)
        {
            var product = ProductInfo.ProductSummary;
            TempDirLock.CleanStaleDirectories(product.ProductName);
            // The install fills the first half of the stages, and the bundle the second.
            var (launcher, splash) = ShowSplash(true);

            var job = AppInstaller.FindInstalledJob(product);
            var rootDir = job?.DestinationDirectory;
            if (job == null)
            {
                rootDir = Path.Combine(Path.GetTempPath(), product.ProductName + "-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(rootDir);
                _tempDirLock = TempDirLock.CreateLock(rootDir);
                Process.Start(exePath, "\"" + rootDir + "\"");
            }

            var root = new InstallRoot(rootDir);
            var folder = root.GetInstalledVersion(product.ProductVersion, true)?.Folder;
            if (folder == null)
            {
                var registration = root.Register(product.ProductVersion, product.MainExeName);
                await AppInstaller.InstallProductAsync(registration, launcher.SetLoadedStages, launcher.StageCount);
                folder = registration.folder;
            }
            launcher.StartBackgroundLoad(splash, folder, null, job == null);
        }

        private (StartupLauncher, SplashWindow) ShowSplash(bool measureDisplayTime)
        {
            var launcher = new StartupLauncher(measureDisplayTime);
            launcher.ErrorOccurred += ex => Dispatcher.Invoke(() => ShowError(ex));
            var splash = new SplashWindow(launcher);
            splash.Show();
            return (launcher, splash);
        }

        private void ShowError(Exception ex)
        {
            MessageBox.Show(ex.Message, ProductInfo.ProductSummary.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }
}
