/*
 * Tests the disk scanners on a fresh temp folder per test: folder-size totals, the large-file
 * search and its cancel callback, whole-file duplicate hashing, and the defrag launcher run
 * against a script found first on PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarbageCleaner;
using Xunit;

public class ScannerTests
{
    /// <summary>
    /// A unique root per instance, since xUnit creates a new instance for each test.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "scan-" + Guid.NewGuid().ToString("N"));

    private string MakeFile(string relative, byte[] data)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public void FolderSizes_LargestFirstCountingSubfolders()
    {
        MakeFile("small/a", new byte[100]);
        MakeFile("big/deep/b", new byte[3000]);
        MakeFile("mid/c", new byte[2000]);

        var sizes = DiskSpaceAnalyzer.GetFolderSizes(root);

        // big includes its nested file, so sizes roll up into the top-level folders.
        Assert.Equal(new[] { "big", "mid", "small" }, sizes.Select(f => f.Name));
        Assert.Equal(new long[] { 3000, 2000, 100 }, sizes.Select(f => f.Size));
    }

    [Fact]
    public async Task Optimize_LogsTheEndOfATalkativeTool()
    {
        // defrag.exe is found on PATH; like the real one, this one writes more progress than a pipe holds.
        string tool = MakeFile("bin/defrag.exe", new byte[0]);
        // The script writes 200000 bytes of repeated lines to stdout and one line with its
        // arguments to stderr.
        File.WriteAllText(tool, "#!/bin/sh\nyes 'pass 1: 10% optimized' 2>/dev/null | head -c 200000\necho \"defrag.exe $*\" >&2\n");
        Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(tool) + Path.PathSeparator + path);
        var log = new List<string>();
        var work = Task.Run(() => DiskOptimizer.Optimize("C:", log.Add));
        // Fails if Optimize does not return within 30 s. PATH is restored either way.
        try { Assert.Same(work, await Task.WhenAny(work, Task.Delay(30000))); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // After the first log line, only the stderr line and the exit code appear. None of the
        // stdout lines are logged.
        Assert.Equal(new[] { "defrag 输出: defrag.exe C: /O", "优化结束(退出码 0)" }, log.Skip(1));
    }

    [Fact]
    public void LargeFiles_AtOrAboveTheMinimumOnly_AndStopEndsTheScan()
    {
        MakeFile("a/under", new byte[999]);
        string at = MakeFile("a/at", new byte[1000]);
        string above = MakeFile("a/b/above", new byte[5000]);

        var found = new List<BigFileInfo>();
        // 999 bytes is below the minimum and 1000 is exactly at it, so only at and above are
        // reported.
        LargeFileScanner.Find(root, 1000, found.Add, () => false);
        Assert.Equal(new[] { at, above }, found.Select(f => f.Path).OrderBy(p => p, StringComparer.Ordinal));

        found.Clear();
        // A cancel check that is always true stops the scan before it reports anything, even with
        // a minimum of 0.
        LargeFileScanner.Find(root, 0, found.Add, () => true);
        Assert.Empty(found);
    }

    [Fact]
    public void Duplicates_HashTheWholeFile()
    {
        var content = new byte[10000];
        new Random(1).NextBytes(content);
        string same1 = MakeFile("a/same.bin", content);
        string same2 = MakeFile("b/same.bin", content);
        // diff1 has the same bytes as the same pair; only diff2 differs.
        string diff1 = MakeFile("a/diff.bin", content);
        var changed = (byte[])content.Clone();
        // Only one bit, late in the file, differs, so a hash of the start alone would match.
        changed[9000] ^= 1;
        string diff2 = MakeFile("b/diff.bin", changed);

        var groups = new List<DuplicateGroup>();
        // Null progress and cancel callbacks are accepted.
        DuplicateFileScanner.Find(root, groups.Add, null, null);

        var same = groups.Single(g => g.Paths.Contains(same1));
        Assert.Contains(same2, same.Paths);
        Assert.Equal(same.PathHashes[0], same.PathHashes[1]);
        Assert.NotEqual("", same.PathHashes[0]);
        var diff = groups.Single(g => g.Paths.Contains(diff1));
        Assert.Contains(diff2, diff.Paths);
        // diff1 and diff2 share one candidate group but carry different hashes.
        Assert.NotEqual(diff.PathHashes[0], diff.PathHashes[1]);
    }
}
