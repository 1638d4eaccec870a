/*
 * Builds the list of cleanable locations and does the cleaning for each one. GetCleanItems returns
 * items whose Path is either a real folder or a tag word. RunClean walks those items in order. It
 * dispatches first on the IsRecycle, IsWinOld and IsHiber flags, then on label prefixes, and
 * otherwise empties Path with CleanDir. Each size method and its clean method walk the same
 * locations, so the estimate and the deletion cover the same places. Freed space is the size
 * before minus the size after, so anything left undeleted is not counted, and errors are swallowed
 * step by step to leave partial results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace GarbageCleaner
{
    // ===================== 清理核心 =====================
    public static class Cleaner
    {
        /// <summary>
        /// Returns false instead of throwing when the current Windows identity cannot be read or
        /// checked, so callers always get a plain yes or no.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                WindowsPrincipal p = new WindowsPrincipal(id);
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Each of these four properties asks the system for the folder on every access rather than
        /// caching it. The item list and the cache finders build their paths from them.
        /// </summary>
        public static string LocalAppData { get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData); } }
        public static string ProgramData { get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData); } }
        public static string UserProfile { get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile); } }
        public static string MyDocuments { get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); } }

        /// <summary>
        /// Builds a new list on each call, so changing an item's Checked flag affects only that
        /// list. Checked gives the default selection, Group sorts items under three headings, and
        /// Note is display text. Items whose Path is a tag word such as "RECYCLE" or "WECHAT" are
        /// not folders. RunClean reaches their cleaners through the flags or the label prefix, so a
        /// label's leading words must stay in step with the prefixes matched there.
        /// </summary>
        public static List<CleanItem> GetCleanItems()
        {
            var items = new List<CleanItem>();
            string g1 = "系统垃圾清理";
            string g2 = "应用程序清理";
            string g3 = "系统深度清理";
            // The temp path comes from the running process's environment, so it is the temp folder
            // of whoever runs the program.
            items.Add(new CleanItem { Label = @"用户临时文件(%TEMP%)", Path = System.IO.Path.GetTempPath(), Checked = true, Group = g1 });
            items.Add(new CleanItem { Label = @"系统临时文件", Path = @"C:\Windows\Temp", Checked = true, Group = g1 });
            items.Add(new CleanItem { Label = @"Windows 更新缓存", Path = @"C:\Windows\SoftwareDistribution\Download", Checked = true, Note = "清理时需短暂停止更新服务", Group = g1 });
            items.Add(new CleanItem { Label = @"系统日志(LogFiles)", Path = @"C:\Windows\Logs", Checked = true, Group = g1 });
            items.Add(new CleanItem { Label = @"错误报告(WER)", Path = System.IO.Path.Combine(ProgramData, @"Microsoft\Windows\WER"), Checked = true, Group = g1 });
            // IsFile is set here, but RunClean routes this item by its label to CleanThumbCache,
            // which deletes only thumbcache_* files in this folder rather than emptying it.
            items.Add(new CleanItem { Label = @"缩略图缓存", Path = System.IO.Path.Combine(LocalAppData, @"Microsoft\Windows\Explorer"), Checked = true, IsFile = true, Group = g1 });
            items.Add(new CleanItem { Label = @"蓝屏转储", Path = @"C:\Windows\Minidump", Checked = true, Group = g1 });
            items.Add(new CleanItem { Label = @"预读取文件(Prefetch)", Path = @"C:\Windows\Prefetch", Checked = false, Note = "清后近期程序首次启动略慢(可选)", Group = g1 });
            items.Add(new CleanItem { Label = @"回收站", Path = "RECYCLE", Checked = false, IsRecycle = true, Note = "清空后不可恢复!", Group = g1 });
            items.Add(new CleanItem { Label = @"浏览器缓存(Chrome/Edge/Firefox)", Path = "BROWSER", Checked = true, Note = "网页会重新加载", Group = g2 });
            items.Add(new CleanItem { Label = @"DirectX/着色器缓存", Path = System.IO.Path.Combine(LocalAppData, @"D3DSCache"), Checked = true, Note = "会重建", Group = g2 });
            items.Add(new CleanItem { Label = @"NVIDIA 着色器缓存", Path = System.IO.Path.Combine(LocalAppData, @"NVIDIA"), Checked = true, Note = "会重建", Group = g2 });
            items.Add(new CleanItem { Label = @"微信缓存(仅缓存目录)", Path = "WECHAT", Checked = false, IsApp = true, Note = "只清缓存目录, 不碰聊天图片/文件", Group = g2 });
            items.Add(new CleanItem { Label = @"QQ缓存(仅临时目录)", Path = "QQ", Checked = false, IsApp = true, Note = "只清临时目录, 不碰聊天图片/文件", Group = g2 });
            items.Add(new CleanItem { Label = @"开发环境缓存(node_modules等)", Path = "DEV", Checked = false, IsApp = true, Note = "扫描用户目录下 node_modules/__pycache__/.gradle", Group = g2 });
            items.Add(new CleanItem { Label = @"旧版Windows文件(Windows.old/.BT)", Path = "WINOLD", Checked = false, IsWinOld = true, Note = "不可逆! 删除后无法回退旧系统", Group = g3 });
            items.Add(new CleanItem { Label = @"休眠文件(hiberfil.sys)", Path = "HIBER", Checked = false, IsHiber = true, Note = "关闭休眠并删除休眠文件(可逆)", Group = g3 });
            return items;
        }

        /// <summary>
        /// Returns the total bytes under path, recursing into subfolders. A missing or empty path
        /// gives 0, and files that cannot be read are skipped. Each subfolder is summed on its own,
        /// so one that cannot be opened adds nothing and the others are still counted. Links
        /// (reparse points) are not followed: cleaning removes a link, not what it points to.
        /// </summary>
        public static long DirSize(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return 0;
            long size = 0;
            try
            {
                // Files in this folder are summed first, then each non-link subfolder recursively.
                // An exception while listing keeps whatever was counted so far.
                foreach (var f in Directory.EnumerateFiles(path))
                {
                    try { size += new FileInfo(f).Length; } catch { }
                }
                foreach (var d in new DirectoryInfo(path).EnumerateDirectories())
                    if ((d.Attributes & FileAttributes.ReparsePoint) == 0) size += DirSize(d.FullName);
            }
            catch { }
            return size;
        }

        /// <summary>
        /// Sums only files directly in dir that match the wildcard pattern, with no recursion. For
        /// example, thumbcache_* counts thumbcache_a.db in dir but not one in a subfolder.
        /// Unreadable files add 0, and a failed listing keeps the partial sum.
        /// </summary>
        public static long FileSizeSum(string dir, string pattern)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return 0;
            long size = 0;
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir, pattern))
                    try { size += new FileInfo(f).Length; } catch { }
            }
            catch { }
            return size;
        }

        /// <summary>
        /// Asks the shell for the recycle bin total, and a null root path queries all drives.
        /// cbSize must be set to the struct size before the call. Only an HRESULT of 0 (S_OK) is
        /// trusted; otherwise 0 is returned.
        /// </summary>
        public static long RecycleBinSize()
        {
            try
            {
                ShellRecycleBinInfo info = new ShellRecycleBinInfo();
                info.cbSize = Marshal.SizeOf(typeof(ShellRecycleBinInfo));
                int hr = ShellInterop.SHQueryRecycleBin(null, ref info);
                if (hr == 0) return info.i64Size;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Estimate counterpart of CleanBrowserCache. Both use the same two browser roots, the same
        /// profile-folder filter and the same cache subfolders, so the size shown before cleaning
        /// matches what is emptied; change both together.
        /// </summary>
        public static long BrowserCacheSize()
        {
            long size = 0;
            string[] chromiumRoots = new string[]
            {
                System.IO.Path.Combine(LocalAppData, @"Google\Chrome\User Data"),
                System.IO.Path.Combine(LocalAppData, @"Microsoft\Edge\User Data"),
            };
            foreach (var root in chromiumRoots)
            {
                if (!Directory.Exists(root)) continue;
                try
                {
                    foreach (var profileDir in Directory.EnumerateDirectories(root))
                    {
                        string name = System.IO.Path.GetFileName(profileDir);
                        // Only "Default" and "Profile N" folders are treated as profiles, and
                        // other sibling folders are skipped.
                        if (name != "Default" && !name.StartsWith("Profile ")) continue;
                        size += DirSize(System.IO.Path.Combine(profileDir, "Cache"));
                        size += DirSize(System.IO.Path.Combine(profileDir, "Code Cache"));
                    }
                }
                catch { }
            }
            string ff = System.IO.Path.Combine(LocalAppData, @"Mozilla\Firefox\Profiles");
            if (Directory.Exists(ff))
            {
                try
                {
                    // Every folder under Profiles counts as a profile, with no name filter, and
                    // its cache2 and startupCache folders are sized.
                    foreach (var pd in Directory.EnumerateDirectories(ff))
                    {
                        size += DirSize(System.IO.Path.Combine(pd, "cache2"));
                        size += DirSize(System.IO.Path.Combine(pd, "startupCache"));
                    }
                }
                catch { }
            }
            return size;
        }

        /// <summary>
        /// Empties each cache folder through CleanDir rather than removing it, so the folders
        /// remain and only what was actually deleted is counted. A failure listing one root's
        /// profiles skips the rest of that root but not the other roots.
        /// </summary>
        public static long CleanBrowserCache()
        {
            long freed = 0;
            string[] chromiumRoots = new string[]
            {
                System.IO.Path.Combine(LocalAppData, @"Google\Chrome\User Data"),
                System.IO.Path.Combine(LocalAppData, @"Microsoft\Edge\User Data"),
            };
            foreach (var root in chromiumRoots)
            {
                if (!Directory.Exists(root)) continue;
                try
                {
                    foreach (var profileDir in Directory.EnumerateDirectories(root))
                    {
                        string name = System.IO.Path.GetFileName(profileDir);
                        if (name != "Default" && !name.StartsWith("Profile ")) continue;
                        freed += CleanDir(System.IO.Path.Combine(profileDir, "Cache"));
                        freed += CleanDir(System.IO.Path.Combine(profileDir, "Code Cache"));
                    }
                }
                catch { }
            }
            string ff = System.IO.Path.Combine(LocalAppData, @"Mozilla\Firefox\Profiles");
            if (Directory.Exists(ff))
            {
                try
                {
                    foreach (var pd in Directory.EnumerateDirectories(ff))
                    {
                        freed += CleanDir(System.IO.Path.Combine(pd, "cache2"));
                        freed += CleanDir(System.IO.Path.Combine(pd, "startupCache"));
                    }
                }
                catch { }
            }
            return freed;
        }

        /// 微信缓存目录 (只含缓存/临时, 绝不含聊天图片/文件/消息数据库)
        public static List<string> GetWeChatCacheDirs()
        {
            // Looks one level down for account folders. For each one that has FileStorage, it adds
            // only the Cache and Temp subfolders that exist, so nothing else under FileStorage is
            // ever listed. A missing root gives an empty list.
            var dirs = new List<string>();
            string root = System.IO.Path.Combine(MyDocuments, "WeChat Files");
            if (!Directory.Exists(root)) return dirs;
            try
            {
                foreach (var account in Directory.EnumerateDirectories(root))
                {
                    string fs = System.IO.Path.Combine(account, "FileStorage");
                    if (!Directory.Exists(fs)) continue;
                    string cache = System.IO.Path.Combine(fs, "Cache");
                    string temp = System.IO.Path.Combine(fs, "Temp");
                    if (Directory.Exists(cache)) dirs.Add(cache);
                    if (Directory.Exists(temp)) dirs.Add(temp);
                }
            }
            catch { }
            return dirs;
        }

        /// <summary>
        /// Sums the folders the lister returns; an empty list gives 0.
        /// </summary>
        public static long WeChatCacheSize()
        {
            long s = 0;
            foreach (var d in GetWeChatCacheDirs()) s += DirSize(d);
            return s;
        }

        /// <summary>
        /// Calls the lister again, so the folders emptied are found afresh rather than taken from
        /// an earlier size check.
        /// </summary>
        public static long CleanWeChatCache()
        {
            long freed = 0;
            foreach (var d in GetWeChatCacheDirs()) freed += CleanDir(d);
            return freed;
        }

        /// QQ 临时目录 (只含 Temp, 绝不碰图片/文件/聊天记录)
        public static List<string> GetQQCacheDirs()
        {
            // Only these three fixed folders are checked. Any that do not exist are left out, so
            // the list may be empty.
            var dirs = new List<string>();
            string[] roots = new string[]
            {
                System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"Tencent\QQ\Temp"),
                System.IO.Path.Combine(LocalAppData, @"Tencent\QQ\Temp"),
                System.IO.Path.Combine(LocalAppData, @"Tencent\QQ\Common"),
            };
            foreach (var r in roots) { if (Directory.Exists(r)) dirs.Add(r); }
            return dirs;
        }

        public static long QQCacheSize()
        {
            long s = 0;
            foreach (var d in GetQQCacheDirs()) s += DirSize(d);
            return s;
        }

        public static long CleanQQCache()
        {
            long freed = 0;
            foreach (var d in GetQQCacheDirs()) freed += CleanDir(d);
            return freed;
        }

        /// 开发环境缓存: 扫描用户常见项目目录下的 node_modules / __pycache__ / .gradle (向下3层)
        public static List<string> GetDevCacheDirs()
        {
            var list = new List<string>();
            var scanRoots = new List<string>();
            // The user profile is always a scan root; each named subfolder is added only if it
            // exists.
            scanRoots.Add(UserProfile);
            foreach (var sub in new string[] { "Documents", "Desktop", "Downloads", "Source", "source", "Projects", "projects", "code", "Code" })
            {
                string p = System.IO.Path.Combine(UserProfile, sub);
                if (Directory.Exists(p)) scanRoots.Add(p);
            }
            string[] targets = new string[] { "node_modules", "__pycache__", ".gradle" };
            // Every root-and-name pair appends to the same list with a shared cap of 200, so once
            // 200 folders are found, later roots and names add nothing. Roots are scanned in the
            // order added, profile first.
            foreach (var root in scanRoots)
            {
                foreach (var t in targets)
                    CollectDevDirs(root, t, 3, list, 200);
            }
            return list;
        }

        /// <summary>
        /// Walks depth first and stops as soon as outList reaches max. A match is added but not
        /// entered, so a node_modules folder inside another one is never listed on its own. The scan
        /// roots overlap (the profile holds Documents, and Source and source may be one folder), so a
        /// folder already listed, in any letter case, is not added again.
        /// </summary>
        private static void CollectDevDirs(string root, string name, int depth, List<string> outList, int max)
        {
            // Depth counts the levels below root that are examined. With depth 3,
            // Documents\app\web\node_modules is found from the Documents root (app, web,
            // node_modules are levels 1 to 3) but not from the profile root, where it sits at
            // level 4.
            if (outList.Count >= max || depth <= 0 || !Directory.Exists(root)) return;
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(root))
                {
                    if (outList.Count >= max) return;
                    string sname = System.IO.Path.GetFileName(sub);
                    if (string.Equals(sname, name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!outList.Exists(d => string.Equals(d, sub, StringComparison.OrdinalIgnoreCase))) outList.Add(sub);
                        continue;
                    }
                    // Recursing only while depth is above 1 means children at the last level are
                    // still compared by name but not entered.
                    if (depth > 1) CollectDevDirs(sub, name, depth - 1, outList, max);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs a fresh scan, so the figure reflects the folders present at the time of the call.
        /// </summary>
        public static long DevCacheSize()
        {
            long s = 0;
            foreach (var d in GetDevCacheDirs()) s += DirSize(d);
            return s;
        }

        /// <summary>
        /// Unlike CleanDir, this removes each found folder itself. DirSize of a removed folder is
        /// 0, so a fully deleted 120 MB folder adds 120 MB. If part of it stays locked, only the
        /// deleted share counts.
        /// </summary>
        public static long CleanDevCache()
        {
            long freed = 0;
            foreach (var d in GetDevCacheDirs())
            {
                long before = DirSize(d);
                try { Directory.Delete(d, true); } catch { }
                long after = DirSize(d);
                freed += (before - after);
            }
            return freed;
        }

        /// 旧版Windows残留: C:\Windows.old 和 C:\Windows.BT
        public static long WinOldSize()
        {
            // Only folders that exist are summed; if neither exists, the result is 0.
            long s = 0;
            foreach (var d in new string[] { @"C:\Windows.old", @"C:\Windows.BT" })
                if (Directory.Exists(d)) s += DirSize(d);
            return s;
        }

        /// 打开系统磁盘清理工具(cleanmgr /d C:), 由用户在其中移除旧版Windows
        public static bool CleanWinOld(out string msg)
        {
            // Starts the disk cleanup tool for drive C without waiting for it. True means only
            // that the tool started, and nothing is freed here, so RunClean logs no size for this
            // item. msg carries either the hint or the exception message.
            msg = "";
            try
            {
                var p = new System.Diagnostics.Process();
                p.StartInfo.FileName = System.IO.Path.Combine(System.Environment.SystemDirectory, "cleanmgr.exe");
                p.StartInfo.Arguments = "/d C:";
                p.StartInfo.UseShellExecute = true;
                p.Start();
                msg = "已打开系统磁盘清理窗口, 请在窗口中勾选“以前的 Windows 安装”后点击确定";
                return true;
            }
            catch (Exception e) { msg = e.Message; return false; }
        }

        /// 休眠文件: C:\hiberfil.sys
        public static long HiberFileSize()
        {
            // Returns the current size of the fixed file, or 0 if it is absent or cannot be read.
            // Nothing here deletes it; DisableHiber turns hibernation off instead.
            try
            {
                string p = @"C:\hiberfil.sys";
                if (File.Exists(p)) return new FileInfo(p).Length;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Waits at most 15 seconds; true only when powercfg has exited with 0, so a run without
        /// administrator rights reports failure.
        /// </summary>
        public static bool DisableHiber(out string msg)
        {
            msg = "";
            try
            {
                // UseShellExecute false together with CreateNoWindow runs powercfg without showing
                // a console window.
                var psi = new System.Diagnostics.ProcessStartInfo();
                psi.FileName = System.IO.Path.Combine(System.Environment.SystemDirectory, "powercfg.exe");
                psi.Arguments = "/h off";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (var p = System.Diagnostics.Process.Start(psi))
                    if (!p.WaitForExit(15000) || p.ExitCode != 0) { msg = "powercfg /h off 未成功(需要管理员权限)"; return false; }
                msg = "休眠已关闭, hiberfil.sys 已删除(需要时可重新开启: 管理员运行 powercfg /h on)";
                return true;
            }
            catch (Exception e)
            {
                msg = e.Message;
                return false;
            }
        }

        /// 删除指定目录下所有内容(不删目录本身)，返回释放的字节数
        public static long CleanDir(string path)
        {
            // Deletes every top-level entry, folders recursively and files directly. Each entry
            // that fails to delete is skipped and the rest continue. The result is the size drop:
            // 500 MB before with 20 MB locked gives 480 MB. A missing or empty path returns 0
            // without touching anything.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return 0;
            long before = DirSize(path);
            try
            {
                foreach (var e in Directory.EnumerateFileSystemEntries(path))
                {
                    try
                    {
                        if (Directory.Exists(e)) Directory.Delete(e, true);
                        else File.Delete(e);
                    }
                    catch { }
                }
            }
            catch { }
            long after = DirSize(path);
            return before - after;
        }

        /// 清理缩略图缓存: thumbcache_*
        public static long CleanThumbCache()
        {
            // Deletes only thumbcache_* files at the top of this folder and keeps the other files
            // there. The freed figure is the matching files' size before minus after.
            string tc = System.IO.Path.Combine(LocalAppData, @"Microsoft\Windows\Explorer");
            long before = FileSizeSum(tc, "thumbcache_*");
            try
            {
                foreach (var f in Directory.EnumerateFiles(tc, "thumbcache_*"))
                    try { File.Delete(f); } catch { }
            }
            catch { }
            long after = FileSizeSum(tc, "thumbcache_*");
            return before - after;
        }

        /// 清理 Windows 更新缓存: 先停wuauserv服务, 清 SoftwareDistribution\Download
        public static long CleanUpdateCache()
        {
            // Stops wuauserv only if it was running, waiting up to 30 seconds, so the files it
            // holds can be deleted. It is restarted only in that case, leaving an already stopped
            // service stopped. If stopping fails, CleanDir still runs and locked files are just
            // skipped.
            long freed = 0;
            bool wasRunning = false;
            try { wasRunning = new System.ServiceProcess.ServiceController("wuauserv").Status == System.ServiceProcess.ServiceControllerStatus.Running; } catch { }
            if (wasRunning) { try { var sc = new System.ServiceProcess.ServiceController("wuauserv"); sc.Stop(); sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); } catch { } }
            freed = CleanDir(@"C:\Windows\SoftwareDistribution\Download");
            if (wasRunning) { try { new System.ServiceProcess.ServiceController("wuauserv").Start(); } catch { } }
            return freed;
        }

        /// 清理蓝屏转储: C:\Windows\MEMORY.DMP
        public static long CleanMemoryDump()
        {
            // The size is read before deleting and returned only when the file is actually gone; a
            // failed delete returns 0.
            string p = @"C:\Windows\MEMORY.DMP";
            if (!File.Exists(p)) return 0;
            long size = new FileInfo(p).Length;
            try { File.Delete(p); } catch { return 0; }
            if (!File.Exists(p)) return size;
            return 0;
        }

        /// 清空回收站, 返回释放字节数
        public static bool CleanRecycleBin(out long freed)
        {
            // freed is the shell's reported bin size before minus after, computed whatever the
            // result. Flags 0 asks for none of the quiet options, so the shell may show its own
            // confirmation and progress. Returns true only when SHEmptyRecycleBin gives 0.
            freed = 0;
            try
            {
                long before = RecycleBinSize();
                int hr = ShellInterop.SHEmptyRecycleBin(IntPtr.Zero, null, 0);
                long after = RecycleBinSize();
                freed = before - after;
                return hr == 0;
            }
            catch { return false; }
        }

        /// 执行清理: 把选中的项逐一清掉, log 输出进度
        public static void RunClean(List<CleanItem> items, Action<string> log, Action<int> progress)
        {
            // Progress is done items over the whole count, unchecked ones included, as a percent.
            // After 3 of 17 items it reports (int)(300/17.0) = 17. Math.Max keeps the divisor at
            // least 1.
            long totalFreed = 0;
            int done = 0;
            foreach (var it in items)
            {
                // Unchecked items still count toward progress, so the bar reaches 100 at the end.
                // Exceptions thrown by the progress callback are swallowed.
                if (!it.Checked) { done++; try { progress((int)(done*100.0/Math.Max(1,items.Count))); } catch { } continue; }
                long freed = 0;
                try
                {
                    // Flags are tested before labels, so the recycle bin, old Windows and
                    // hibernation items never reach the label checks or CleanDir.
                    if (it.IsRecycle)
                    {
                        bool ok = CleanRecycleBin(out freed);
                        log(string.Format("[{0}] 回收站: 清理 {1} MB", ok ? "完成" : "跳过", Math.Round((double)freed/1048576,1)));
                    }
                    else if (it.IsWinOld)
                    {
                        string m; bool ok = CleanWinOld(out m);
                        log(string.Format("[{0}] 旧版Windows: {1}", ok ? "完成" : "跳过", m));
                    }
                    else if (it.IsHiber)
                    {
                        string m; bool ok = DisableHiber(out m);
                        log(string.Format("[{0}] 休眠文件: {1}", ok ? "完成" : "跳过", m));
                    }
                    else if (it.Label.StartsWith("微信缓存"))
                    {
                        freed = CleanWeChatCache();
                        log(string.Format("[完成] 微信缓存: 清理 {0} MB", Math.Round((double)freed/1048576,1)));
                    }
                    else if (it.Label.StartsWith("QQ缓存"))
                    {
                        freed = CleanQQCache();
                        log(string.Format("[完成] QQ缓存: 清理 {0} MB", Math.Round((double)freed/1048576,1)));
                    }
                    else if (it.Label.StartsWith("开发环境缓存"))
                    {
                        // Counts folders with its own scan, and CleanDevCache scans again, so both
                        // see the same folders only if nothing changed in between.
                        int dirCount = GetDevCacheDirs().Count;
                        freed = CleanDevCache();
                        log(string.Format("[完成] 开发环境缓存: 清理 {0} MB ({1} 个目录)", Math.Round((double)freed/1048576,1), dirCount));
                    }
                    else if (it.Label.StartsWith("浏览器缓存"))
                    {
                        freed = CleanBrowserCache();
                        log(string.Format("[完成] 浏览器缓存: 清理 {0} MB", Math.Round((double)freed/1048576,1)));
                    }
                    else if (it.Label.StartsWith("缩略图缓存"))
                    {
                        freed = CleanThumbCache();
                        log(string.Format("[完成] 缩略图缓存: 清理 {0} MB", Math.Round((double)freed/1048576,1)));
                    }
                    else if (it.Label.StartsWith("Windows 更新缓存"))
                    {
                        freed = CleanUpdateCache();
                        log(string.Format("[完成] Windows 更新缓存: 清理 {0} MB", Math.Round((double)freed/1048576,1)));
                    }
                    else if (it.Label.StartsWith("蓝屏转储"))
                    {
                        freed = CleanMemoryDump();
                        log(string.Format("[完成] 蓝屏转储: 清理 {0} MB", Math.Round((double)freed/1048576,1)));
                    }
                    else
                    {
                        // Fallback for items whose Path is a real folder, such as the temp, log,
                        // error report and shader folders.
                        freed = CleanDir(it.Path);
                        // Sizes are bytes divided by 1048576 and rounded to one decimal, so
                        // 157286400 bytes shows as 150 MB.
                        log(string.Format("[完成] {0}: 清理 {1} MB", it.Label, Math.Round((double)freed/1048576,1)));
                    }
                }
                catch (Exception e)
                {
                    // One item's exception is logged and the loop moves on to the next item.
                    log(string.Format("[错误] {0}: {1}", it.Label, e.Message));
                }
                totalFreed += freed;
                done++;
                try { progress((int)(done*100.0/Math.Max(1,items.Count))); } catch { }
            }
            // The total is the sum of the per-item freed figures added after each item.
            log(string.Format("=== 清理结束: 共释放约 {0} MB ===", Math.Round((double)totalFreed/1048576,1)));
            log("未触碰: 个人文件(桌面/文档/下载/图片/视频)、已安装软件、系统文件");
        }
    }
}
