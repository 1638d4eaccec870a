/*
 * Tests Cleaner against real folders under the profile and local app data paths that Cleaner
 * reports. Each test creates files, runs a size or clean call, then checks what remains, what size
 * was returned and what was logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarbageCleaner;
using Xunit;

// The tests share the scratch HOME and TMPDIR the README's test command gives them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CleanerTests
{
    /// <summary>
    /// Creates parent folders as needed and writes the given number of zero bytes. Returns the path
    /// for later asserts.
    /// </summary>
    private static string MakeFile(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    /// <summary>
    /// Collects log lines in order. Progress recording is optional, and with no list the
    /// null-conditional skips it.
    /// </summary>
    private static List<string> Clean(List<CleanItem> items, List<int> progress = null)
    {
        var log = new List<string>();
        Cleaner.RunClean(items, log.Add, p => progress?.Add(p));
        return log;
    }

    [Fact]
    public void RunClean_EmptiesTickedFoldersOnly()
    {
        var items = Cleaner.GetCleanItems();
        CleanItem temp = items.First(i => i.Label.StartsWith("用户临时文件"));
        // A unique subfolder, so the item sees only this test's files: 1048576 + 524288 bytes =
        // 1.5 MB.
        temp.Path = Path.Combine(temp.Path, "clean-" + Guid.NewGuid().ToString("N"));
        MakeFile(Path.Combine(temp.Path, "a.tmp"), 1048576);
        MakeFile(Path.Combine(temp.Path, "sub", "b.tmp"), 524288);
        CleanItem shader = items.First(i => i.Label.StartsWith("DirectX"));
        // A file in an item that stays unticked, so it must survive the clean.
        string kept = MakeFile(Path.Combine(shader.Path, "shader.bin"), 100);
        foreach (var it in items) it.Checked = it == temp;
        var progress = new List<int>();

        var log = Clean(items, progress);

        Assert.True(Directory.Exists(temp.Path));
        // The folder itself stays; only its contents, nested ones included, are removed.
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp.Path));
        Assert.True(File.Exists(kept));
        Assert.Contains("[完成] 用户临时文件(%TEMP%): 清理 1.5 MB", log);
        Assert.Contains(log, l => l.Contains("清理结束: 共释放约 1.5 MB"));
        Assert.Equal(100, progress.Last());
    }

    [Fact]
    public void DevCache_WalksThreeLevelsAndLogsTheCleanedCount()
    {
        string root = Path.Combine(Cleaner.UserProfile, "dev-" + Guid.NewGuid().ToString("N"));
        string found = Path.Combine(root, "app", "node_modules");
        string nested = Path.Combine(found, "pkg", "node_modules");
        // Measured from the profile, found sits three levels down and tooDeep four. nested lies
        // inside found.
        string tooDeep = Path.Combine(root, "a", "b", "node_modules");
        // Documents is a scan root of its own and lies under the profile, which is scanned too.
        string docs = Path.Combine(Cleaner.UserProfile, "Documents", Path.GetFileName(root));
        string inDocs = Path.Combine(docs, "node_modules");
        MakeFile(Path.Combine(nested, "index.js"), 1000);
        MakeFile(Path.Combine(tooDeep, "index.js"), 1000);
        MakeFile(Path.Combine(inDocs, "index.js"), 1000);

        var dirs = Cleaner.GetDevCacheDirs();
        Assert.Contains(found, dirs);
        // Reached both from Documents and from the profile, but listed once.
        Assert.Single(dirs, inDocs);
        Assert.DoesNotContain(nested, dirs);
        Assert.DoesNotContain(tooDeep, dirs);

        var items = Cleaner.GetCleanItems();
        foreach (var it in items) it.Checked = it.Label.StartsWith("开发环境缓存");
        var log = Clean(items);
        // Two directories: found and inDocs. nested goes away with found.
        Assert.Contains(log, l => l.StartsWith("[完成] 开发环境缓存") && l.EndsWith("(2 个目录)"));
        Assert.False(Directory.Exists(found));
        Assert.False(Directory.Exists(inDocs));
        Assert.True(File.Exists(Path.Combine(tooDeep, "index.js")));
        Directory.Delete(root, true);
        // The non-recursive delete works because the clean already removed node_modules inside
        // docs.
        Directory.Delete(docs);
    }

    [Fact]
    public void BrowserCache_CoversDefaultAndNumberedProfilesOnly()
    {
        string userData = Path.Combine(Cleaner.LocalAppData, @"Google\Chrome\User Data");
        MakeFile(Path.Combine(userData, "Default", "Cache", "data_0"), 1000);
        MakeFile(Path.Combine(userData, "Profile 2", "Code Cache", "js"), 500);
        // Besides the Default and numbered profiles, a System Profile cache is created that must
        // be left alone.
        string system = MakeFile(Path.Combine(userData, "System Profile", "Cache", "data_0"), 300);

        // 1000 + 500 bytes. The 300 bytes under System Profile are not counted.
        Assert.Equal(1500, Cleaner.BrowserCacheSize());
        Assert.Equal(1500, Cleaner.CleanBrowserCache());
        Assert.True(File.Exists(system));
        // The cache folder is emptied, not deleted.
        Assert.True(Directory.Exists(Path.Combine(userData, "Default", "Cache")));
        Directory.Delete(userData, true);
    }

    [Fact]
    public void ThumbCache_DeletesOnlyThumbcacheFiles()
    {
        string explorer = Path.Combine(Cleaner.LocalAppData, @"Microsoft\Windows\Explorer");
        MakeFile(Path.Combine(explorer, "thumbcache_256.db"), 400);
        string icons = MakeFile(Path.Combine(explorer, "iconcache_256.db"), 200);

        // Only the 400-byte thumbcache file is counted, and the iconcache file is left as the only
        // file.
        Assert.Equal(400, Cleaner.CleanThumbCache());
        Assert.Equal(new[] { icons }, Directory.GetFiles(explorer));
        Directory.Delete(explorer, true);
    }
}
