/*
 * Tests how LauncherArguments builds command lines, how StartupLauncher marks loading stages, how
 * AssemblyResolver finds an assembly beside the bundle, and how TempDirLock.CleanStaleDirectories
 * treats held and released temp folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void LauncherArgumentsQuoteThePathsAndAddTheOptionalSwitches()
    {
        // Both paths are quoted, even the one without spaces.
        Assert.Equal("--register \"C:\\Apps\\X\" \"D:\\image dir\"", LauncherArguments.BuildRegisterArguments("C:\\Apps\\X", "D:\\image dir"));
        // The order is --install with its path, then --log with its file, then --register.
        Assert.Equal("--install \"D:\\img\" --log \"a.log\" --register", LauncherArguments.BuildInstallArguments("D:\\img", "a.log", true));
        // A null log file and false leave out both optional switches.
        Assert.Equal("--install \"D:\\img\"", LauncherArguments.BuildInstallArguments("D:\\img", null, false));
    }

    [Fact]
    public void SetLoadedStagesMarksTheFirstStagesAndCompleteLoadingAll()
    {
        var launcher = new StartupLauncher(false);
        int changes = 0;
        // Only stage 0 is watched; it flips to loaded once, so one change is expected.
        launcher.LoadingStages[0].PropertyChanged += (sender, e) => changes++;

        launcher.SetLoadedStages(3);
        // The launcher has eight stages, and SetLoadedStages(3) marks the first three.
        Assert.Equal(new[] { true, true, true, false, false, false, false, false }, launcher.LoadingStages.Select(s => s.IsLoaded));
        Assert.Equal(1, changes);

        launcher.CompleteLoading();
        Assert.All(launcher.LoadingStages, s => Assert.True(s.IsLoaded));
    }

    [Fact]
    public void AssemblyResolverLoadsAReferenceFromTheBundleFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var name = "Probe" + Guid.NewGuid().ToString("N");
        // AssemblyBuilderAccess.Save with a directory lets the empty assembly be written to disk
        // there.
        var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, dir);
        builder.DefineDynamicModule(name, name + ".dll");
        builder.Save(name + ".dll");

        // The bundle file need not exist; only its folder is used. Normal probing cannot find the
        // probe assembly in that folder, so the handler loads it, and Location shows where it came
        // from.
        AssemblyResolver.RegisterResolveHandlers(Path.Combine(dir, "MelriLorBundle.dll"));
        Assert.Equal(Path.Combine(dir, name + ".dll"), Assembly.Load(name).Location);
    }

    [Fact]
    public void CleanStaleDirectoriesKeepsALockedFolderAndDeletesAReleasedOne()
    {
        var prefix = "Tests" + Guid.NewGuid().ToString("N");
        // The -locked and -released names follow the prefix plus a dash, as App does when it makes
        // a temp install root from the product name.
        var locked = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), prefix + "-locked")).FullName;
        var released = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), prefix + "-released")).FullName;
        File.WriteAllText(Path.Combine(released, "file.txt"), "x");
        // released held a lock that has since been disposed, so no process holds it anymore.
        TempDirLock.CreateLock(released).Dispose();

        // While the lock on locked is held, cleanup must keep that folder but delete released
        // together with its file.
        using (TempDirLock.CreateLock(locked))
        {
            TempDirLock.CleanStaleDirectories(prefix);
            Assert.True(Directory.Exists(locked));
            Assert.False(Directory.Exists(released));
        }
        // Once the lock has been disposed, a second cleanup deletes locked as well.
        TempDirLock.CleanStaleDirectories(prefix);
        Assert.False(Directory.Exists(locked));
    }
}
