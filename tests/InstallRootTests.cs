/*
 * Tests InstallRoot against a new folder under the temp path; xUnit creates a new instance for
 * each test, so each test gets its own folder, and Dispose deletes it with all its contents. The
 * Install helper makes a version look installed: it registers the version, creates its folder,
 * writes a placeholder executable and writes the summary. The tests cover MainSetting stored in
 * version.txt, which folders count as versions, and what GetInstalledVersion needs before it
 * reports a version.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class InstallRootTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly InstallRoot _root;

    public InstallRootTests()
    {
        Directory.CreateDirectory(_dir);
        _root = new InstallRoot(_dir);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The executable only has to exist; its text is never run.
    /// </summary>
    private void Install(string version)
    {
        var registration = _root.Register(version, "CodeVROOM.exe");
        Directory.CreateDirectory(registration.folder);
        File.WriteAllText(registration.ExePath, "exe");
        registration.WriteSummary();
    }

    [Fact]
    public void MainSettingIsSavedBesideOtherKeysAndRemovedWithTheVersionFile()
    {
        // A key written beforehand checks that setting MainSetting keeps the file's other lines.
        File.WriteAllText(Path.Combine(_dir, "version.txt"), "other=1\n");
        _root.MainSetting = "1.2";

        // A second InstallRoot reads the value back, so it must have been saved to the file.
        Assert.Equal("1.2", new InstallRoot(_dir).MainSetting);
        Assert.Contains("other=1", File.ReadAllLines(Path.Combine(_dir, "version.txt")));

        // The original _root also reports null once the file is removed.
        InstallRoot.RemoveVersionFile(_dir);
        Assert.Null(_root.MainSetting);
    }

    [Fact]
    public void InstalledVersionsListsOnlyVersionFolders()
    {
        Install("1.0");
        Install("2.0.1");
        // The logs folder has no summary and no executable, so it must not be listed as a version.
        Directory.CreateDirectory(Path.Combine(_dir, "logs"));

        // Sorting makes the comparison independent of the order in which folders are enumerated.
        Assert.Equal(new[] { "1.0", "2.0.1" }, _root.InstalledVersions.Select(v => v.VersionName).OrderBy(n => n));
    }

    [Fact]
    public void GetInstalledVersionMustExistNeedsAMatchingSummaryAndTheExecutable()
    {
        Install("1.0");
        Assert.Equal(Path.Combine(_dir, "1.0", "CodeVROOM.exe"), _root.GetInstalledVersion("1.0", true).ExecutablePath);

        // A folder copied under another name carries the wrong version in its summary.
        Directory.CreateDirectory(Path.Combine(_dir, "1.1"));
        File.Copy(Path.Combine(_dir, "1.0", "DravidorProductSummary.txt"), Path.Combine(_dir, "1.1", "DravidorProductSummary.txt"));
        Assert.Null(_root.GetInstalledVersion("1.1", true));

        // With the executable gone, 1.0 no longer counts when it must exist. With false, even 3.0,
        // which was never installed, returns an entry.
        File.Delete(Path.Combine(_dir, "1.0", "CodeVROOM.exe"));
        Assert.Null(_root.GetInstalledVersion("1.0", true));
        Assert.NotNull(_root.GetInstalledVersion("3.0", false));
    }
}
