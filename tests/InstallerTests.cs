/*
 * Tests ZipExtractor on an embedded archive, FindInstalledJob and Unregister on the current user's
 * App Paths key for a test executable name, and DirectoryDeleter on a read-only file. Each test
 * works in its own temp folder. Dispose deletes that folder and the key, and passing false to
 * DeleteSubKeyTree means a test that never created the key does not fail there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using MelriLor.Shared;
using Microsoft.Win32;
using Xunit;

public class InstallerTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Only MainExeName is set; KeyName ends in the same name, so the tests write the key that
    /// AppInstaller is expected to read and delete.
    /// </summary>
    private static readonly InstallableProductSummary Product = new InstallableProductSummary { MainExeName = "CodeVROOM.Tests.exe" };
    private const string KeyName = @"Software\Microsoft\Windows\CurrentVersion\App Paths\CodeVROOM.Tests.exe";

    public InstallerTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(KeyName, false);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void ZipExtractorWritesFoldersAndFilesOverwritingAndSkipsOtherKinds()
    {
        // The existing file is longer than the archived one, so the exact text asserted below
        // shows it was truncated and overwritten rather than partly rewritten.
        File.WriteAllText(Path.Combine(_dir, "top.txt"), "old and longer contents");
        var events = new List<(bool isFolder, string path, long position, long total)>();
        var statistics = new CopyStatistics();
        // ZipExtractor reads plain tar, so the embedded .tgz is un-gzipped first.
        using (var stream = typeof(InstallerTests).Assembly.GetManifestResourceStream("sample.tgz"))
        using (var gzip = new GZipStream(stream, CompressionMode.Decompress))
        {
            var extractor = new ZipExtractor(gzip, _dir, statistics);
            extractor.Progress += (isFolder, path, position, total, folderTitleIdx, fileTitleIdx) => events.Add((isFolder, path, position, total));
            extractor.Extract(false, false);
        }

        // dir/ plus 95 characters plus /deep.txt comes to 108 characters, more than the 100-byte
        // name field holds, so this file only lands here through the ustar prefix join.
        var deep = Path.Combine(_dir, "dir", new string('a', 95), "deep.txt");
        Assert.Equal("new contents", File.ReadAllText(Path.Combine(_dir, "top.txt")));
        Assert.Equal("deep file", File.ReadAllText(deep));
        Assert.True(Directory.Exists(Path.Combine(_dir, "empty")));
        // Entries that are neither files nor folders are read past, so nothing is written for
        // link.
        Assert.False(File.Exists(Path.Combine(_dir, "dir", "link")));
        // A folder event carries 0 for both position and total, and the name keeps its trailing
        // slash as stored in the header.
        Assert.Contains((true, "empty/", 0L, 0L), events);
        // new contents is 12 bytes. The last event clamps the position to that size even though a
        // whole 512-byte block was read.
        Assert.Contains((false, "top.txt", 12L, 12L), events);
        // Only top.txt and deep.txt count; folders go to DirectoryCount and skipped entries count
        // nowhere.
        Assert.Equal(2, statistics.FileCount);
    }

    [Fact]
    public void FindInstalledJobReadsTheJobFileTwoFoldersAboveTheRegisteredPath()
    {
        // The root element has no namespace, matching the name XmlSerializer uses by default for
        // InstallationJob.
        File.WriteAllText(Path.Combine(_dir, "InstallJob.xml"),
            "<InstallationJob><DestinationDirectory>" + _dir + "</DestinationDirectory><InstallForAllUsers>true</InstallForAllUsers></InstallationJob>");
        // The registered Path lies two folders below _dir, where the job file is.
        using (var key = Registry.CurrentUser.CreateSubKey(KeyName))
            key.SetValue("Path", Path.Combine(_dir, "1.0", "bin"));

        var job = AppInstaller.FindInstalledJob(Product);
        Assert.Equal(_dir, job.DestinationDirectory);
        Assert.True(job.InstallForAllUsers);

        // With the key still present but the job file gone, the result is null rather than an
        // exception.
        File.Delete(Path.Combine(_dir, "InstallJob.xml"));
        Assert.Null(AppInstaller.FindInstalledJob(Product));
    }

    [Fact]
    public void UnregisterDeletesTheAppPathsKeyAndAcceptsAMissingOne()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(KeyName))
            key.SetValue("Path", _dir);

        AppInstaller.Unregister(Product, false);
        Assert.Null(Registry.CurrentUser.OpenSubKey(KeyName));
        // A second call, with the key already gone, must not throw.
        AppInstaller.Unregister(Product, false);
    }

    [Fact]
    public void DirectoryDeleterRemovesATreeWithAReadOnlyFile()
    {
        var file = Path.Combine(_dir, "tree", "sub", "locked.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "x");
        // The read-only attribute makes a plain File.Delete fail, so this checks that the deleter
        // still removes the tree and records no failures.
        File.SetAttributes(file, FileAttributes.ReadOnly);

        var deleter = new DirectoryDeleter(Path.Combine(_dir, "tree"));
        deleter.Remove();
        Assert.Empty(deleter.FailedPaths);
        Assert.False(Directory.Exists(Path.Combine(_dir, "tree")));
    }
}
