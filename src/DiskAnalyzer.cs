/*
 * Reports used and free space for each ready fixed or removable drive, and runs the system defrag
 * tool in optimize mode on one drive. GetDrives reads DriveInfo for every drive, skips any drive
 * that throws, and returns whatever it gathered, which is empty if listing the drives fails.
 * Optimize starts defrag.exe with the drive and /O, discards its progress output, waits, then logs
 * standard error and the exit code. Any failure in Optimize is logged and then rethrown, so its
 * caller must handle it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GarbageCleaner
{
    /// <summary>分区空间信息</summary>
    public class DriveInfoEx
    {
        public string Name;        // C:
        public string Label;
        /// <summary>
        /// Total, Free and Used are byte counts; Free is the space available to the current user,
        /// so Used is derived from it rather than read.
        /// </summary>
        public long Total;
        public long Free;
        public long Used;
        /// <summary>
        /// Rounded percentage from 0 to 100, e.g. 500 GB total with 123 GB free gives 377 / 500 =
        /// 75.4, stored as 75.
        /// </summary>
        public int PercentUsed;
    }

    public static class DiskAnalyzer
    {
        public static List<DriveInfoEx> GetDrives()
        {
            var list = new List<DriveInfoEx>();
            try {
                var drives = DriveInfo.GetDrives();
                foreach (var d in drives) {
                    try {
                        // Network, optical and RAM drives are left out.
                        if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                        // A drive that is not ready, such as an empty card reader, is skipped
                        // before its sizes are read.
                        if (!d.IsReady) continue;
                        long total = d.TotalSize, free = d.AvailableFreeSpace;
                        long used = total - free;
                        // The zero guard keeps a zero-size volume at 0 percent instead of casting
                        // NaN from 0.0 / 0.
                        int pct = total > 0 ? (int)Math.Round(used * 100.0 / total) : 0;
                        // Name loses its trailing backslash ("C:\" becomes "C:"), which is the
                        // form Optimize passes on to defrag; an empty label becomes a placeholder
                        // text.
                        list.Add(new DriveInfoEx {
                            Name = d.Name.TrimEnd('\\'),
                            Label = string.IsNullOrEmpty(d.VolumeLabel) ? "(无卷标)" : d.VolumeLabel,
                            Total = total, Free = free, Used = used, PercentUsed = pct
                        });
                    } catch {}
                }
            } catch {}
            return list;
        }
    }

    // ===================== 磁盘碎片整理 / 优化 =====================
    // 对当前分区执行优化: SSD 执行 TRIM, 机械盘执行碎片整理 (调用系统自带 defrag /O)
    public static class DiskOptimizer
    {
        public static void Optimize(string drive, Action<string> log)
        {
            try {
                log("正在对 " + drive + " 执行优化: SSD 自动 TRIM, 机械硬盘自动碎片整理(耗时较长, 可随时关闭窗口取消)...");
                var psi = new System.Diagnostics.ProcessStartInfo {
                    FileName = Path.Combine(Environment.SystemDirectory, "defrag.exe"),
                    Arguments = drive + " /O",
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                // Standard output (the progress text) is drained in the background so the tool never
                // blocks on a full pipe; only standard error is logged, after waiting up to one hour.
                using (var p = System.Diagnostics.Process.Start(psi)) {
                    // No OutputDataReceived handler is attached, so progress lines are read and
                    // dropped.
                    p.BeginOutputReadLine();
                    p.WaitForExit(60 * 60 * 1000);
                    string err = p.StandardError.ReadToEnd();
                    if (!string.IsNullOrEmpty(err)) log("defrag 输出: " + err.Trim());
                    log(string.Format("优化结束(退出码 {0})", p.ExitCode));
                }
            } catch (Exception ex) { log("优化失败: " + ex.Message); throw; }
        }
    }
}
