/*
 * Lists Windows startup entries from three Run registry keys, the per-user and common Startup
 * folders, and two places that hold entries it has disabled: a per-user backup registry key and a
 * startup subfolder under a settable backup root. Scan builds StartupItem records. Each record's
 * Location label and its RegKeyPath or FilePath decide how Disable and Enable treat it later.
 * Disable moves an enabled, unprotected entry into a backup place, and Enable moves a backup entry
 * back to the current user's Run key or Startup folder. With an empty backup root, Scan skips the
 * backup folder, Disable skips the .reg export and Disable refuses file entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace GarbageCleaner
{
    public static class StartupManager
    {
        /// <summary>
        /// Case-insensitive regex alternation: a match anywhere in an entry's name, or in its name
        /// plus command for registry entries, marks the entry protected, and Disable then refuses
        /// it.
        /// </summary>
        private const string ProtectedKeywords = @"安全|杀毒|Defender|防火墙|火绒|360|驱动|Update|NVIDIA|Intel|AMD|Realtek|杀软|EDR|VPN|密钥";
        /// <summary>
        /// Empty until SetBackupDir is called; this static state is shared by Scan and Disable.
        /// </summary>
        private static string BackupDirRoot = "";
        /// <summary>
        /// Compared against lowercased extensions, so App.LNK still counts; the .reg exports that
        /// Disable writes are not in this list, so they never appear as startup items.
        /// </summary>
        private static readonly string[] StartupFileExts = { ".lnk", ".exe", ".bat", ".cmd", ".url", ".vbs", ".js", ".ps1" };

        public static void SetBackupDir(string dir) => BackupDirRoot = dir;

        /// <summary>
        /// Full paths with the hive prefix; Scan and Disable split each one into a hive and a
        /// subkey path.
        /// </summary>
        static string[] RunKeys() => new[]
        {
            @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"
        };

        /// <summary>
        /// Ids run sequentially across all sources in read order, so they only identify items
        /// within one result. An error while reading a source is swallowed, and that source then
        /// adds nothing or only what was read before the error.
        /// </summary>
        public static List<StartupItem> Scan()
        {
            var list = new List<StartupItem>();
            int id = 0;
            foreach (var keyStr in RunKeys())
            {
                // For example, HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\...\Run gives "HKLM
                // WOW6432Node Run", and an HKEY_CURRENT_USER path gives "HKCU Run".
                var locText = keyStr.Contains("WOW6432Node") ? "HKLM WOW6432Node Run" : keyStr.StartsWith("HKEY_CURRENT_USER") ? "HKCU Run" : "HKLM Run";
                // Drops the hive prefix, so
                // HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run becomes
                // SOFTWARE\Microsoft\Windows\CurrentVersion\Run.
                var regKeyPath = keyStr.Substring(keyStr.IndexOf("SOFTWARE\\", StringComparison.Ordinal));
                try
                {
                    // The 64-bit view is forced, so the plain HKLM path is the native key; the
                    // WOW6432Node key is reached by its explicit path within that same view.
                    using var rk = RegistryKey.OpenBaseKey(keyStr.StartsWith("HKEY_CURRENT_USER") ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, RegistryView.Registry64);
                    using var run = rk.OpenSubKey(regKeyPath);
                    // A missing Run key is skipped rather than treated as an error.
                    if (run == null) continue;
                    foreach (var valueName in run.GetValueNames())
                    {
                        var cmd = Convert.ToString(run.GetValue(valueName));
                        // RegKeyPath keeps the full path with its hive prefix; Disable uses it to
                        // pick the hive, and uses RegValue to find the value.
                        list.Add(new StartupItem
                        {
                            Id = id++,
                            Name = valueName,
                            Command = cmd,
                            Location = locText,
                            Enabled = true,
                            Protected = Regex.IsMatch(valueName + " " + cmd, ProtectedKeywords, RegexOptions.IgnoreCase),
                            RegValue = valueName,
                            RegKeyPath = keyStr
                        });
                    }
                }
                catch { }
            }

            // 启动文件夹
            var startupDirs = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Startup), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) };
            foreach (var dir in startupDirs)
            {
                if (!Directory.Exists(dir)) continue;
                // Tells the common folder from the per-user one by path prefix.
                var locTag = dir.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)) ? "公共启动文件夹" : "启动文件夹";
                try
                {
                    foreach (var f in Directory.EnumerateFiles(dir))
                    {
                        var ext = Path.GetExtension(f).ToLower();
                        if (!StartupFileExts.Contains(ext)) continue;
                        // Protection for files is matched only on this name without extension, not
                        // on the folder path.
                        var nm = Path.GetFileNameWithoutExtension(f);
                        // File items carry FilePath and no RegKeyPath, which sends Disable down
                        // its file branch.
                        list.Add(new StartupItem
                        {
                            Id = id++,
                            Name = nm,
                            Command = f,
                            Location = locTag,
                            Enabled = true,
                            Protected = Regex.IsMatch(nm, ProtectedKeywords, RegexOptions.IgnoreCase),
                            FilePath = f
                        });
                    }
                }
                catch { }
            }

            // 软件自建备份键 (已禁用)
            try
            {
                // Opened read-only; the key is absent until Disable first writes to it.
                using var bk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\GCStartupBackup");
                if (bk != null)
                {
                    foreach (var valueName in bk.GetValueNames())
                    {
                        var cmd = Convert.ToString(bk.GetValue(valueName));
                        // The Location text must equal the label Enable checks, and Enabled false
                        // makes Disable refuse these entries.
                        list.Add(new StartupItem
                        {
                            Id = id++,
                            Name = valueName,
                            Command = cmd,
                            Location = "备份键(已禁用)",
                            Enabled = false,
                            Protected = Regex.IsMatch(valueName + " " + cmd, ProtectedKeywords, RegexOptions.IgnoreCase),
                            RegValue = valueName,
                            RegKeyPath = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\GCStartupBackup"
                        });
                    }
                }
            }
            catch { }

            // 备份目录 (已禁用)
            var backupDir = string.IsNullOrEmpty(BackupDirRoot) ? "" : Path.Combine(BackupDirRoot, "startup");
            // With no root set, backup files are never listed.
            if (!string.IsNullOrEmpty(backupDir) && Directory.Exists(backupDir))
            {
                try
                {
                    foreach (var f in Directory.EnumerateFiles(backupDir))
                    {
                        var ext = Path.GetExtension(f).ToLower();
                        if (!StartupFileExts.Contains(ext)) continue;
                        var nm = Path.GetFileNameWithoutExtension(f);
                        list.Add(new StartupItem
                        {
                            Id = id++,
                            Name = nm,
                            Command = f,
                            Location = "备份文件夹(已禁用)",
                            Enabled = false,
                            Protected = Regex.IsMatch(nm, ProtectedKeywords, RegexOptions.IgnoreCase),
                            FilePath = f
                        });
                    }
                }
                catch { }
            }

            return list;
        }

        /// <summary>
        /// Moves a registry entry into the backup key, or a startup file into the backup folder;
        /// returns false with a message instead of throwing. Entries listed from the backups are
        /// already disabled and are refused.
        /// </summary>
        public static bool Disable(StartupItem item, out string msg)
        {
            msg = "";
            // Protection is checked only here; Enable has no such check.
            if (item.Protected) { msg = "受保护项目, 拒绝禁用"; return false; }
            if (!item.Enabled) { msg = "该项目已禁用, 无需再禁用"; return false; }

            try
            {
                // The registry branch comes first, so an item carrying both a key path and a file
                // path is treated as a registry entry.
                if (!string.IsNullOrEmpty(item.RegKeyPath))
                {
                    var backupKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\GCStartupBackup";
                    var backupDir = Path.Combine(BackupDirRoot, "startup");
                    if (!string.IsNullOrEmpty(BackupDirRoot) && !Directory.Exists(backupDir)) Directory.CreateDirectory(backupDir);

                    // 备份 reg 文件
                    if (!string.IsNullOrEmpty(BackupDirRoot))
                    {
                        var backupFile = Path.Combine(backupDir, $"{item.RegValue}_{DateTime.Now:yyyyMMddHHmmss}.reg");
                        // reg.exe export writes the whole Run key, not only this value, to the
                        // .reg file as an extra copy; /y lets it overwrite a file of the same
                        // name.
                        var psi = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = Path.Combine(Environment.SystemDirectory, "reg.exe"),
                            Arguments = $"export \"{item.RegKeyPath}\" \"{backupFile}\" /y",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        // Waits at most 15 seconds, and the exit code is not checked, so a failed
                        // export does not stop the disable.
                        using (var p = System.Diagnostics.Process.Start(psi)) { p.WaitForExit(15000); }
                    }

                    // 读取原值并复制到备份键，再删除原值
                    var valName = item.RegValue;
                    // Same hive-and-subkey split as Scan, opened writable in the 64-bit view.
                    var regKeyPath = item.RegKeyPath.Substring(item.RegKeyPath.IndexOf("SOFTWARE\\", StringComparison.Ordinal));
                    using var rk = RegistryKey.OpenBaseKey(item.RegKeyPath.StartsWith("HKEY_CURRENT_USER") ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, RegistryView.Registry64);
                    using var key = rk.OpenSubKey(regKeyPath, true);
                    // The key or value may have changed since the scan, so both are checked again
                    // here.
                    if (key == null) { msg = "注册表键不存在(可能已删除)"; return false; }
                    var val = key.GetValue(valName);
                    if (val == null) { msg = "值不存在(可能已禁用)"; return false; }
                    // The value is stored back as a string, so a non-string registry type is not
                    // kept.
                    var strVal = Convert.ToString(val);
                    // CreateSubKey opens the backup key, or creates it on first use.
                    using var bk = Registry.CurrentUser.CreateSubKey(backupKeyPath);
                    // A backup of the same name (from another Run key, or disabled earlier) is kept:
                    // this one takes the first free name such as "X (2)".
                    var bkName = valName;
                    for (int n = 2; bk.GetValue(bkName) != null; n++) bkName = valName + " (" + n + ")";
                    // The backup is written before the original is deleted, so an exception here
                    // leaves the Run value in place.
                    bk.SetValue(bkName, strVal);
                    // Passing false means a value that is already gone does not throw.
                    key.DeleteValue(valName, false);
                    msg = "已禁用(备份到备份键与 backup\\startup)";
                    return true;
                }
                if (!string.IsNullOrEmpty(item.FilePath))
                {
                    var backupDir = Path.Combine(BackupDirRoot, "startup");
                    // Without a root the file would go to a relative folder that Scan never reads.
                    if (string.IsNullOrEmpty(BackupDirRoot)) { msg = "未设置备份目录, 无法禁用"; return false; }
                    if (!Directory.Exists(backupDir)) Directory.CreateDirectory(backupDir);
                    // Checked after the backup folder is created, so a vanished file still leaves
                    // that folder behind.
                    if (!File.Exists(item.FilePath)) { msg = "文件不存在"; return false; }
                    var dst = Path.Combine(backupDir, Path.GetFileName(item.FilePath));
                    // File.Move throws if a file of that name already sits in the backup folder,
                    // and the catch turns that into the message.
                    File.Move(item.FilePath, dst);
                    msg = "已移动到 backup\\startup";
                    return true;
                }
                // Reached when an item has neither a key path nor a file path.
                msg = "无法识别启动项类型"; return false;
            }
            catch (Exception ex) { msg = ex.Message; return false; }
        }

        /// <summary>
        /// Only items that Scan labelled as coming from the backup key or backup folder are
        /// restored; the exact Location string comparison is what identifies them.
        /// </summary>
        public static bool Enable(StartupItem item, out string msg)
        {
            msg = "";
            try
            {
                if (!string.IsNullOrEmpty(item.RegValue) && item.Location == "备份键(已禁用)")
                {
                    var src = @"SOFTWARE\Microsoft\Windows\CurrentVersion\GCStartupBackup";
                    string val;
                    using (var bk = Registry.CurrentUser.OpenSubKey(src))
                    {
                        if (bk == null || bk.GetValue(item.RegValue) == null) { msg = "备份值不存在"; return false; }
                        val = Convert.ToString(bk.GetValue(item.RegValue));
                    }
                    // Always restores to HKCU Run, whichever Run key the value came from, under
                    // the backup value's name, so a renamed backup such as "X (2)" keeps that
                    // name.
                    using (var run = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                    {
                        run.SetValue(item.RegValue, val);
                    }
                    using (var bk = Registry.CurrentUser.OpenSubKey(src, true))
                    {
                        // Deleted only after the Run write succeeded; false ignores a value that
                        // is already missing.
                        bk?.DeleteValue(item.RegValue, false);
                    }
                    msg = "已恢复到 HKCU Run";
                    return true;
                }
                if (!string.IsNullOrEmpty(item.FilePath) && item.Location == "备份文件夹(已禁用)")
                {
                    // Files always return to the per-user Startup folder, even ones taken from the
                    // common folder.
                    var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                    if (!Directory.Exists(startup)) Directory.CreateDirectory(startup);
                    if (!File.Exists(item.FilePath)) { msg = "备份文件不存在"; return false; }
                    var dst = Path.Combine(startup, Path.GetFileName(item.FilePath));
                    // Throws if a file of that name already exists there, and the catch reports
                    // that as the message.
                    File.Move(item.FilePath, dst);
                    msg = "已恢复到启动文件夹";
                    return true;
                }
                msg = "该项目不在禁用状态, 无需恢复"; return false;
            }
            catch (Exception ex) { msg = ex.Message; return false; }
        }
    }
}
